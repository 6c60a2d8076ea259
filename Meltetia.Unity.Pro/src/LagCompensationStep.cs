/*
 * Registers itself before any scene loads as the sandbox's lag-compensation step type, then
 * forwards fixed-update and render ticks to the engine's LagCompensation.
 */
using UnityEngine;
using Meltetia;
using Meltetia.Unity;
using Meltetia.Pro;
using System.Runtime.CompilerServices;

namespace Meltetia.Unity.Pro
{
	[ExecutionOrder(2000)]
	public sealed class LagCompensationStep : MeltetiaCoreComponent
	{
		LagCompensation _LC;

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
		static void InitLagCompensationStep()
		{
			NetworkSandbox.LagCompStep = typeof(LagCompensationStep);
		}

		public override void NetworkStart()
		{
			// The cast gives null when the engine's lag compensation is not the Pro type.
			_LC = Sandbox.Engine.LagCompensation as LagCompensation;
		}

		public override void NetworkFixedUpdate()
		{
			_LC.NetworkFixedUpdate();
		}

		public override void NetworkRender()
		{
			_LC.NetworkRender();
		}
	}
}
