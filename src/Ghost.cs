/*
 * Records a player's movement, hook, hair, animation and facing one frame at a time into a compact
 * byte stream, and plays such a stream back as a translucent copy of the player. Each recorded
 * frame starts with a header byte. Its top two bit pairs encode the change in X and Y movement,
 * and its low four bits flag which optional fields follow. A field is written only when its value
 * differs from the previous frame. PlayFrame reads Replay in exactly the order RecordFrame writes,
 * so the two must change together. For display, the components and hook are drawn into a private
 * 256×256 target centered on the ghost, and Render draws that target with an alpha that fades as
 * the live player gets closer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using Celeste;

namespace Celeste.Mod.Linja {
    public class Ghost : Entity {

        /// <summary>
        /// Known animation IDs are stored as their index in this table, so existing recordings only
        /// replay correctly if the order stays the same.
        /// </summary>
        private static readonly string[] animations = {
            "runFast",
            "jumpFast",
            "fallFast",
            "dash",
            "duck",
            "skid",
            "runSlow",
            "jumpSlow",
            "fallSlow",
            "push",
            "idle",
            "flip",
            "edge",
            "edgeBack",
            "wallslide",
            "dreamDashIn",
            "dreamDashLoop",
            "dreamDashOut",
            "swim",
            "swimDown",
            "swimIdle",
            "swimUp",
            "runWind",
            "bubble",
            "starFly",
            "starMorph",
            "starMorphIdle",
            "startStarFly",
            "pickUp",
            "runSlow_carry",
            "jumpSlow_carry",
            "fallSlow_carry",
            "idle_carry",
            "throw"
        };
        /// <summary>
        /// RecordFrame finds hook.Direction here by equality, so only these four axis vectors map
        /// to a valid index.
        /// </summary>
        private static readonly Vector2[] directions = {
            new Vector2(1f, 0f),
            new Vector2(-1f, 0f),
            new Vector2(0f, 1f),
            new Vector2(0f, -1f)
        };
        /// <summary>
        /// Indexed by the low nibble of the hair byte. Indices 0–2 come from dash counts, and 6 is
        /// the feather value written by RecordFrame.
        /// </summary>
        private static readonly Color[] hairColors = {
            Player.UsedHairColor,
            Player.NormalHairColor,
            Player.TwoDashesHairColor,
            Color.Green,
            Color.Yellow,
            Color.Fuchsia,
            new Color(255, 214, 92),
            Color.White
        };

        /// <summary>
        /// RecordFrame appends to Recording, and PlayFrame reads from Replay.
        /// </summary>
        public List<byte> Recording = new List<byte>();
        private VirtualRenderTarget target;
        public PlayerSprite Sprite;
        public PlayerHair Hair;
        public byte[] Replay;

        /// <summary>
        /// Playback movement in pixels per frame, rebuilt by adding up the decoded changes.
        /// </summary>
        private Vector2 speed;

        /// <summary>
        /// Read cursor into Replay. It only moves forward.
        /// </summary>
        private int i;

        /// <summary>
        /// In PlayFrame, 0 draws no hook, 1 moves hookPos by hookSpeed, 3 reels hookPos back to
        /// hookEnd, and 4 and 5 shrink the length at 220 or 330 per second.
        /// </summary>
        private int hookState;
        private float hookLength;
        private Vector2 hookPos;
        private Vector2 hookEnd => Position + Hook.Offset;
        private Vector2 hookDir;
        private Vector2 hookSpeed;

        /// <summary>
        /// Recording-side values from the previous frame, used to decide which fields to write.
        /// </summary>
        private Vector2 lastPosition;
        private Vector2 lastSpeed;

        /// <summary>
        /// A first frame whose value equals one of these starting values writes no field for it.
        /// </summary>
        private int lastHair = 1;
        private int lastHookState;
        private string lastAnimation;
        private Vector2 lastScale = new Vector2(1f, 1f);

        public Ghost(Vector2 position) {
            lastPosition = Position = position;

            Sprite = new PlayerSprite(PlayerSpriteMode.Playback);
            Hair = new PlayerHair(Sprite) {
                Facing = Facings.Right
            };

            // Hair is added before Sprite, so Components.Render draws the hair underneath the
            // body.
            Add(new BeforeRenderHook(BeforeRender));
            Add(Hair);
            Add(Sprite);

            Collider = new Hitbox(8f, 4f, -4f, -4f);
            Depth = 9008;

            // Runs ten hair updates before the ghost is first shown.
            for (int i = 0; i < 10; i++) {
                Hair.AfterUpdate();
            }

            Visible = false;
        }

        public void RecordFrame(Player player) {
            int index = Recording.Count;
            Recording.Add(0);

            // Stores the second difference of position. Moves of 3 then 4 pixels give an allowance
            // of 1 on the second frame, which playback adds to its speed of 3.
            Vector2 diff = player.Position - lastPosition;
            Vector2 allowance = diff - lastSpeed;
            // Allowances of -1, 0 or +1 become codes 1–3 (truncated toward zero), and code 0 means
            // a raw byte follows.
            Recording[index] |= (byte) ((Math.Abs(allowance.X) > 1f ? 0 : (int) allowance.X + 2) << 6);
            Recording[index] |= (byte) ((Math.Abs(allowance.Y) > 1f ? 0 : (int) allowance.Y + 2) << 4);
            if (Math.Abs(allowance.X) > 1f) {
                Recording.Add((byte) allowance.X);
            }
            if (Math.Abs(allowance.Y) > 1f) {
                Recording.Add((byte) allowance.Y);
            }
            lastPosition = player.Position;
            lastSpeed = diff;

            Hook hook = Hook.GetHook(player);
            // A state-2 hook with positive PullSpeed is recorded as 4, or as 5 above 275, so
            // playback can shrink the length at the matching rate.
            int state = Math.Min(hook?.State ?? 0, 3);
            if (state == 2 && hook.PullSpeed > 0f) {
                state = (hook.PullSpeed > 275f) ? 5 : 4;
            }
            if (state != lastHookState) {
                Recording[index] |= 0b1000;
                Recording.Add((byte) state);

                if (state == 2) {
                    Recording.Add((byte) Array.IndexOf(directions, hook.Direction));
                }
                if (state == 1 || state == 2) {
                    // Measured from the hook anchor on the player, so playback can add it to its
                    // own hookEnd.
                    Vector2 hookOffset = (hook.Position - player.Position - Hook.Offset);
                    Recording.Add((byte) hookOffset.X);
                    Recording.Add((byte) hookOffset.Y);
                }
                if (state == 1) {
                    // Stored in units of 16 so it fits in a byte, for example 320 is stored as 20.
                    Recording.Add((byte) (hook.Speed.X / 16));
                    Recording.Add((byte) (hook.Speed.Y / 16));
                }
                lastHookState = state;
            }

            // Low four bits hold the dash count, 1 when the player has no dashes, or 6 while
            // flying with a feather. The high bits hold the hair count, so 2 dashes and 5 hair give 0x52.
            int hair = player.MaxDashes == 0 ? 1 : player.Dashes;
            if (player.StateMachine.State == Player.StStarFly) {
                hair = 6;
            }
            hair += player.Sprite.HairCount << 4;
            if (hair != lastHair) {
                Recording[index] |= 0b100;
                Recording.Add((byte) hair);
                lastHair = hair;
            }

            string animation = player.Sprite.CurrentAnimationID;
            if (animation != lastAnimation) {
                Recording[index] |= 0b10;
                // Known IDs are stored as their index, which is below 128. Other IDs are stored as
                // 128 plus the name length, followed by one byte per character.
                int animationIndex = Array.IndexOf(animations, animation);
                if (animationIndex != -1) {
                    Recording.Add((byte) animationIndex);
                } else {
                    Recording.Add((byte) (animation.Length + 128));
                    for (int i = 0; i < animation.Length; i++) {
                        Recording.Add((byte) animation[i]);
                    }
                }
                lastAnimation = animation;
            }

            // Facing is folded into the sign of X. Each component is stored as (v + 2) × 64, so
            // (-1, 1) becomes bytes 64 and 192.
            Vector2 scale = player.Sprite.Scale * new Vector2((int) player.Facing, 1f);
            if (scale != lastScale) {
                Recording[index] |= 0b1;
                Recording.Add((byte) ((scale.X + 2f) * 64));
                Recording.Add((byte) ((scale.Y + 2f) * 64));
                lastScale = scale;
            }
        }

        /// <summary>
        /// Reads one frame of Replay from index i, the inverse of RecordFrame; past its end it does
        /// nothing. Between changes the hook moves as the real hook does in that state.
        /// </summary>
        public void PlayFrame() {
            if (Replay == null || i >= Replay.Length) {
                return;
            }
            byte header = Replay[i++];
            int codeX = header >> 6, codeY = (header >> 4) & 0b11;
            // Codes 1–3 mean -1, 0 or +1. Code 0 means a signed byte follows.
            speed.X += codeX == 0 ? (sbyte) Replay[i++] : codeX - 2;
            speed.Y += codeY == 0 ? (sbyte) Replay[i++] : codeY - 2;
            Position += speed;

            if ((header & 0b1000) != 0) {
                hookState = Replay[i++];
                // States 4 and 5 keep the direction left by the previous state.
                if (hookState == 2) {
                    hookDir = directions[Replay[i++]];
                } else if (hookState < 4) {
                    hookDir = Vector2.Zero;
                }
                if (hookState == 1 || hookState == 2) {
                    // Position has already moved this frame, so hookEnd matches the anchor the
                    // offset was measured from.
                    hookPos = hookEnd + new Vector2((sbyte) Replay[i++], (sbyte) Replay[i++]);
                    hookLength = (hookPos - hookEnd).Length();
                }
                if (hookState == 1) {
                    hookSpeed = new Vector2((sbyte) Replay[i++], (sbyte) Replay[i++]) * 16;
                }
            }
            // On the frame where state 1 is first read, the hook stays where it was placed and
            // only moves on later frames.
            if (hookState == 1 && (header & 0b1000) == 0) {
                hookPos += hookSpeed * Engine.DeltaTime;
                hookLength = (hookPos - hookEnd).Length();
            } else if (hookState == 4 || hookState == 5) {
                hookLength -= (hookState == 5 ? 330 : 220) * Engine.DeltaTime;
            } else if (hookState == 3) {
                hookLength = Calc.Approach(hookLength, 0, 480 * Engine.DeltaTime);
                // Moves hookPos only by the amount its distance exceeds the new length. It ends at
                // hookEnd, and state 0 then hides it.
                hookPos = Calc.Approach(hookPos, hookEnd, Math.Max((hookPos - hookEnd).Length() - hookLength, 0));
                if (hookPos == hookEnd) {
                    hookState = 0;
                }
            }

            if ((header & 0b100) != 0) {
                int hair = Replay[i++];
                Hair.Color = hairColors[hair & 0xF];
                Sprite.HairCount = hair >> 4;
            }

            if ((header & 0b10) != 0) {
                int animation = Replay[i++];
                if (animation < 128) {
                    Sprite.Play(animations[animation]);
                } else {
                    // Reads the inline name from the stream, then moves the cursor past it.
                    Sprite.Play(new string(Replay.Skip(i).Take(animation - 128).Select(c => (char) c).ToArray()));
                    i += animation - 128;
                }
            }

            if ((header & 0b1) != 0) {
                // Reverses the scale encoding, so bytes 64 and 192 give (-1, 1) and hair facing
                // left.
                Sprite.Scale = new Vector2(Replay[i++], Replay[i++]) / 64f - new Vector2(2f, 2f);
                Hair.Facing = (Facings) Math.Sign(Sprite.Scale.X);
            }
        }

        /// <summary>
        /// 32 pixels from the player gives 0.5, 64 or more gives 1, and with no player the alpha is
        /// 1.
        /// </summary>
        private float GetAlpha() {
            Player player = Scene.Tracker.GetEntity<Player>();
            return player != null ? Math.Min((player.Position - Position).Length() / 64f, 1f) : 1f;
        }

        public override void Update() {
            base.Update();

            // While visible, adds a trail snapshot every 0.1 seconds, tinted with the hair color
            // and drawn one layer behind.
            if (Visible && Scene.OnInterval(0.1f)) {
                TrailManager.Add(Position, Sprite, Hair, Sprite.Scale, Hair.Color * GetAlpha(), Depth + 1, 1f);
            }
        }

        public void BeforeRender() {
            // Created on first use and released in Removed.
            if (target == null) target = VirtualContent.CreateRenderTarget("linja-ghost", 256, 256);

            Engine.Graphics.GraphicsDevice.SetRenderTarget(target);
            Engine.Graphics.GraphicsDevice.Clear(Color.Transparent);
            // Shifts drawing so the ghost's Position lands at the target's center (128, 128).
            Matrix matrix = Matrix.CreateTranslation(128f - Position.X, 128f - Position.Y, 0f);

            Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, null, matrix);

            Components.Render();

            if (hookState != 0) {
                // Slack between the hook's length and its actual span, passed to the hook
                // renderer.
                float amount = hookLength - (hookPos - hookEnd).Length();
                Hook.RenderHook(hookPos, hookEnd, hookDir, hookLength, amount, Hair.Color);
            }

            Draw.SpriteBatch.End();
        }

        public override void Removed(Scene scene) {
            base.Removed(scene);
            target?.Dispose();
            target = null;
        }

        public override void Render() {
            // Offsets by half the target size so the target's center lands on Position.
            Draw.SpriteBatch.Draw(target, Position - new Vector2(128f, 128f), Color.White * GetAlpha());
        }
    }
}
