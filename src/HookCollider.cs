/*
 * Component that lets its entity test overlap with a Hook, optionally using a different collider
 * from the entity's own.
 */
using System;
using Monocle;
using Celeste.Mod.Entities;

namespace Celeste.Mod.Linja
{
	[Tracked]
	public class HookCollider : Component
	{
		private Collider collider;
		public Action<Hook> OnCollide;

		public HookCollider(Action<Hook> onCollide, Collider collider = null) : base(false, false)
		{
			this.collider = collider;
			this.OnCollide = onCollide;
		}

		/// <summary>
		/// Swaps in the alternate collider only for the duration of the check, then restores the
		/// original.
		/// </summary>
		public bool Check(Hook hook)
		{
			Collider orig = base.Entity.Collider;
			
			if (collider != null)
			{
				base.Entity.Collider = collider;
			}

			bool ret = hook.CollideCheck(base.Entity);

			base.Entity.Collider = orig;
			return ret;
		}
	}
}
