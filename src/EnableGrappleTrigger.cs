/*
 * Sets the session's grapple flag, non-grapple surface mask and extra-jump flag from map data.
 * With coverScreen, the trigger applies these as soon as it is added to the scene and, with
 * revertOnLeave, reverts them when it is removed. Without coverScreen, it applies them when the
 * player enters and reverts them when the player leaves.
 */
using Monocle;
using Microsoft.Xna.Framework;
using Celeste.Mod.Entities;

namespace Celeste.Mod.Linja
{
	[CustomEntity("Linja/EnableGrappleTrigger")]
	public class EnableGrappleTrigger : Trigger
	{
		private bool coverScreen;
		private bool enable;
		private ulong nonGrapSurfaces;
		private bool extraJump;
		private bool revertOnLeave;

		public EnableGrappleTrigger(EntityData data, Vector2 offset) : base(data, offset)
		{
			this.coverScreen = data.Bool("coverScreen");
			this.enable = data.Bool("enable");
			this.nonGrapSurfaces = Main.ParseSurfaceList(data.Attr("nonGrapSurfaces", "7;8;40"));
			this.extraJump = data.Bool("extraJump", true);
			this.revertOnLeave = data.Bool("revertOnLeave");
		}

		/// <summary>
		/// With invert true only EnableGrapple is flipped; the surface mask and extra jump keep
		/// this trigger's values on revert as well.
		/// </summary>
		private void Apply(bool invert)
		{
			Main.Session.EnableGrapple = this.enable ^ invert;
			Main.Session.NonGrapSurfaces = this.nonGrapSurfaces;
			Main.Session.ExtraJump = this.extraJump;
		}

		public override void OnEnter(Player player) {
			if (!this.coverScreen) this.Apply(false);
		}

		public override void Added(Scene scene) {
			base.Added(scene);
			if (this.coverScreen) this.Apply(false);
		}

		public override void OnLeave(Player player) {
			if (this.revertOnLeave && !this.coverScreen) this.Apply(true);
		}

		public override void Removed(Scene scene) {
			base.Removed(scene);
			if (this.revertOnLeave && this.coverScreen) this.Apply(true);
		}
	}
}
