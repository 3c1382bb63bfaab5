/*
 * Drives a shown GameForm through its private update, attack, damage and input methods by
 * reflection, and presses real keys on the X display with xdotool, then asserts on the private
 * fields those methods change. xUnit builds a new test class instance for each test, so FormTest's
 * field initializer and constructor give every test a fresh, shown form, and Dispose closes it
 * afterwards. Get, Set, Call and the float indexer look members up by name at each use, so a
 * renamed member fails only when that line runs. Hold brackets an action between keydown and
 * keyup, and key state is display-wide, so parallel runs are switched off.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Every test holds keys on the one shared X display, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DragonBossFight3D.Tests
{
    /// <summary>
    /// A GameForm built and shown as Main shows it, its private members reached by reflection, and
    /// keys held on the test display with xdotool so that IsKeyDown reads them through the user32
    /// stand-in.
    /// </summary>
    public abstract class FormTest : IDisposable
    {
        /// <summary>
        /// The initializer runs before the constructor body, so Form exists by the time Show is
        /// called.
        /// </summary>
        protected readonly GameForm Form = new GameForm();

        protected FormTest()
        {
            Form.Show();
        }

        public void Dispose()
        {
            // xUnit calls Dispose after each test, which closes that test's form before the next
            // one is built.
            Form.Dispose();
        }

        /// <summary>
        /// Only instance, non-public fields are found. A public, static or misspelled name returns
        /// null, and the caller then throws a NullReferenceException.
        /// </summary>
        private static FieldInfo Field(string name)
        {
            return typeof(GameForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        }

        protected T Get<T>(string name)
        {
            // The cast unboxes, so for value types T must match the field's exact type, for
            // example Get<float> on a float field. Get<object> accepts any field, which
            // RestartTests relies on.
            return (T)Field(name).GetValue(Form);
        }

        protected void Set(string name, object value)
        {
            Field(name).SetValue(Form, value);
        }

        protected void Call(string method, params object[] args)
        {
            // The method is looked up by name alone, so an overloaded name throws
            // AmbiguousMatchException. An exception inside the method arrives wrapped in a
            // TargetInvocationException.
            typeof(GameForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Form, args);
        }

        protected void UpdatePlayer(float dt) { Call("UpdatePlayer", dt); }
        protected void UpdateDragon(float dt) { Call("UpdateDragon", dt); }
        protected void TryAttack() { Call("TryAttack"); }
        protected void DamagePlayer(float amount) { Call("DamagePlayer", amount); }
        /// <summary>
        /// Calls the mouse-down handler directly with a left click at (0,0), so no real pointer
        /// event is needed.
        /// </summary>
        protected void Click() { Call("OnMouseDownHandler", Form, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)); }
        protected void GameTick() { Call("GameTick", Form, EventArgs.Empty); }

        protected BossState State
        {
            get { return Get<BossState>("state"); }
            set { Set("state", value); }
        }

        /// <summary>
        /// Reads or writes any private float field by name, for example this["stamina"] = 29.9f.
        /// </summary>
        protected float this[string name]
        {
            get { return Get<float>(name); }
            set { Set(name, value); }
        }

        /// <summary>Holds the keys (xdotool names) down on the display while the action runs.</summary>
        protected static void Hold(string keys, Action action)
        {
            // keys is a space-separated xdotool key list, so "shift w" presses both keys together.
            Xdotool("keydown " + keys);
            // The finally block releases the keys even when the action's assertion fails, so later
            // tests don't start with keys stuck down.
            try { action(); }
            finally { Xdotool("keyup " + keys); }
        }

        private static void Xdotool(string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false }))
            {
                p.WaitForExit();
                // A nonzero exit, such as when no display is reachable, fails the test at this
                // point instead of letting it run with no keys held.
                Assert.Equal(0, p.ExitCode);
            }
        }

        protected static void Near(double expected, double actual)
        {
            // Allows an absolute error of 0.001 on either side, which absorbs float rounding in
            // per-frame sums.
            Assert.InRange(actual, expected - 1e-3, expected + 1e-3);
        }

        /// <summary>A roll that Stalk's attack pick sees as given.</summary>
        protected class Roll : Random
        {
            private readonly int value;
            public Roll(int value) { this.value = value; }
            /// <summary>
            /// Returns the fixed value whatever maxValue is. Other Random overloads keep their
            /// normal behaviour.
            /// </summary>
            public override int Next(int maxValue) { return value; }
        }
    }

    public class StartTests : FormTest
    {
        [Fact]
        public void Start_PaintsArenaDragonAndHud()
        {
            Assert.Equal("Dragon Boss Fight 3D - C# 5", Form.Text);
            int w = Form.ClientSize.Width, h = Form.ClientSize.Height;
            // Paints into an off-screen bitmap by invoking OnPaint directly, so the pixels can be
            // read without capturing the screen.
            using (Bitmap bmp = new Bitmap(w, h))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    Call("OnPaint", new PaintEventArgs(g, new Rectangle(0, 0, w, h)));
                }

                // The dragon's red body, face on to the player, and its ivory horns near the centre.
                int body = 0, horns = 0;
                // Scans a 200-pixel-wide column around the centre across the middle half of the
                // height. Only exact colour matches count, so shading or antialiasing of the body
                // or horns changes the totals.
                for (int x = w / 2 - 100; x < w / 2 + 100; x++)
                    for (int y = h / 4; y < h * 3 / 4; y++)
                    {
                        Color c = bmp.GetPixel(x, y);
                        if (c.ToArgb() == Color.FromArgb(165, 32, 46).ToArgb()) body++;
                        if (c.ToArgb() == Color.Ivory.ToArgb()) horns++;
                    }
                Assert.True(body > 300, "dragon body pixels: " + body);
                Assert.True(horns > 0, "no horns");

                // HUD: the dragon's full HP bar, the player's HP and stamina bars, the sword's guard.
                Assert.Equal(Color.Crimson.ToArgb(), bmp.GetPixel(w * 3 / 4, 38).ToArgb());
                Assert.Equal(Color.LimeGreen.ToArgb(), bmp.GetPixel(295, h - 48).ToArgb());
                Assert.Equal(Color.DeepSkyBlue.ToArgb(), bmp.GetPixel(295, h - 28).ToArgb());
                // The sky above the HUD and the floor below the horizon.
                Assert.True(bmp.GetPixel(w / 2, 5).B > bmp.GetPixel(w / 2, 5).G);
                Assert.Equal(Color.FromArgb(34, 30, 42).ToArgb(), bmp.GetPixel(40, h - 100).ToArgb());
            }
        }
    }

    public class LookTests : FormTest
    {
        [Fact]
        public void Look_MouseAndArrowsTurn_EscReleasesAndClickCaptures()
        {
            Assert.True(Get<bool>("mouseCaptured"));
            // Zeroing both angles makes the expected values pure deltas from the input.
            this["playerYaw"] = 0f;
            this["playerPitch"] = 0f;
            int cx = Form.ClientSize.Width / 2, cy = Form.ClientSize.Height / 2;

            // The pointer lands 50 pixels right of and 1000 pixels above the centre. The test
            // expects a yaw of 0.16 and a pitch of 1.25 from this single move.
            Call("OnMouseMoveHandler", Form, new MouseEventArgs(MouseButtons.None, 0, cx + 50, cy - 1000, 0));
            Near(0.16, this["playerYaw"]);
            Near(1.25, this["playerPitch"]);

            // Holding Left for 0.1 s takes 0.22 off the yaw, and holding Down for 0.1 s takes 0.16
            // off the pitch.
            Hold("Left", delegate { UpdatePlayer(0.1f); });
            Near(0.16 - 0.22, this["playerYaw"]);
            Hold("Down", delegate { UpdatePlayer(0.1f); });
            Near(1.25 - 0.16, this["playerPitch"]);

            // Escape is read during a tick and releases capture. The click that recaptures must
            // not start a swing, so swordSwing stays 0.
            Hold("Escape", GameTick);
            Assert.False(Get<bool>("mouseCaptured"));
            Click();
            Assert.True(Get<bool>("mouseCaptured"));
            Assert.Equal(0f, this["swordSwing"]);
        }
    }

    public class MoveTests : FormTest
    {
        [Fact]
        public void Move_WalkAlongView_JumpLands_ArenaHolds()
        {
            // With a yaw of π/2, W moves along +X: 13.5 × 0.05 = 0.675 on X and nothing on Z.
            this["playerYaw"] = (float)(Math.PI / 2);
            Set("playerPos", new Vec3(0, 0, 0));
            Hold("w", delegate { UpdatePlayer(0.05f); });
            Vec3 p = Get<Vec3>("playerPos");
            Near(13.5 * 0.05, p.X);
            Near(0, p.Z);

            // Space is held for one update only. The 100 free updates of 0.02 s (2 s in total)
            // must rise above 2 and end exactly on the ground.
            Hold("space", delegate { UpdatePlayer(0.02f); });
            float top = 0f;
            for (int i = 0; i < 100; i++)
            {
                UpdatePlayer(0.02f);
                top = Math.Max(top, Get<Vec3>("playerPos").Y);
            }
            Assert.True(top > 2f, "jump height " + top);
            Assert.Equal(0f, Get<Vec3>("playerPos").Y);

            // Walking 0.675 outward from radius 41.9 would reach 42.575, but the expected radius
            // is 42.
            Set("playerPos", new Vec3(41.9f, 0, 0));
            Hold("w", delegate { UpdatePlayer(0.05f); });
            Near(42, Get<Vec3>("playerPos").LengthXZ());
        }

        [Fact]
        public void Move_ShiftDashesWhileWalking_OnlyWithThirtyStamina()
        {
            this["playerYaw"] = 0f;
            Set("playerPos", new Vec3(0, 0, 0));
            // After one 0.01 s update with shift and w, stamina reads 70 and Z is 0.29. A plain
            // walk over the same time covers only 13.5 × 0.01 = 0.135.
            Hold("shift w", delegate { UpdatePlayer(0.01f); });
            Near(70, this["stamina"]);
            Near(0.24, this["dashTimer"]);
            Near(0.35, this["invulnTimer"]);
            Near(0.29, Get<Vec3>("playerPos").Z);

            this["dashTimer"] = 0f;
            // Shift without a movement key leaves dashTimer at 0.
            Hold("shift", delegate { UpdatePlayer(0.01f); });
            Assert.Equal(0f, this["dashTimer"]);

            // With 29.9 stamina, just under 30, no dash starts, and the player moves only the
            // plain-walk 0.135.
            this["stamina"] = 29.9f;
            Set("playerPos", new Vec3(0, 0, 0));
            Hold("shift w", delegate { UpdatePlayer(0.01f); });
            Assert.Equal(0f, this["dashTimer"]);
            Near(0.135, Get<Vec3>("playerPos").Z);
        }
    }

    public class AttackTests : FormTest
    {
        /// <summary>
        /// The dragon stands 5 units straight ahead along +Z, since a yaw of 0 faces +Z.
        /// </summary>
        public AttackTests()
        {
            this["playerYaw"] = 0f;
            Set("playerPos", new Vec3(0, 0, 0));
            Set("dragonPos", new Vec3(0, 0, 5));
        }

        [Fact]
        public void Attack_FEnterOrClickHitInFront_28Or45InDash_SecondSwingWaits()
        {
            // The first hit takes 450 to 422 (28 damage). Return right after does nothing while
            // swordSwing is still nonzero.
            Hold("f", delegate { UpdatePlayer(0.001f); });
            Assert.Equal(422f, this["dragonHp"]);
            Hold("Return", delegate { UpdatePlayer(0.001f); });
            Assert.Equal(422f, this["dragonHp"]);

            // Clearing swordSwing lets Return hit again: 422 − 28 = 394.
            this["swordSwing"] = 0f;
            Hold("Return", delegate { UpdatePlayer(0.001f); });
            Assert.Equal(394f, this["dragonHp"]);

            this["swordSwing"] = 0f;
            // A positive dashTimer turns a click into a 45-point hit: 394 − 45 = 349.
            this["dashTimer"] = 0.1f;
            Click();
            Assert.Equal(349f, this["dragonHp"]);
        }

        [Fact]
        public void Attack_MissesBehindOutOfReachOrHigh()
        {
            // The three cases are behind the player, 9 units ahead and 5 units up. Each one starts
            // a swing (swordSwing becomes 1) but leaves the HP at 450.
            foreach (Vec3 at in new[] { new Vec3(0, 0, -5), new Vec3(0, 0, 9), new Vec3(0, 5, 5) })
            {
                Set("dragonPos", at);
                this["swordSwing"] = 0f;
                TryAttack();
                Assert.Equal(1f, this["swordSwing"]);
                Assert.Equal(450f, this["dragonHp"]);
            }
        }

        [Fact]
        public void Attack_LastBlowWins_PlayerNoLongerHurt()
        {
            // A 28-point hit on 20 HP clamps to 0 and sets victory. After that, DamagePlayer
            // leaves the player at 100.
            this["dragonHp"] = 20f;
            TryAttack();
            Assert.True(Get<bool>("victory"));
            Assert.Equal(0f, this["dragonHp"]);
            DamagePlayer(50f);
            Assert.Equal(100f, this["playerHp"]);
        }
    }

    public class DragonTests : FormTest
    {
        /// <summary>
        /// stateTimer 2.39 plus a 0.02 step gives 2.41, which crosses the 2.4 s pick point, so
        /// exactly one pick happens per call.
        /// </summary>
        private BossState PickAt(float distance, int roll)
        {
            Set("playerPos", new Vec3(0, 0, 0));
            Set("dragonPos", new Vec3(0, 0, distance));
            Set("rnd", new Roll(roll));
            State = BossState.Stalk;
            this["stateTimer"] = 2.39f;
            UpdateDragon(0.02f);
            return State;
        }

        [Fact]
        public void Dragon_StalkPicksAfter2_4sByDistanceAndRoll()
        {
            // 2.37 + 0.02 = 2.39 stays under 2.4, so the dragon keeps stalking.
            Set("rnd", new Roll(0));
            this["stateTimer"] = 2.37f;
            UpdateDragon(0.02f);
            Assert.Equal(BossState.Stalk, State);

            // At distance 13, roll 37 picks FireBreath, 38 picks GrabDash and 72 picks FlyUp. At
            // 15, roll 0 still picks GrabDash, and at 11, roll 50 picks FlyUp.
            Assert.Equal(BossState.FireBreath, PickAt(13f, 37));
            Assert.Equal(BossState.GrabDash, PickAt(13f, 38));
            // The grab dash from Z 13 heads toward the player at the origin, so its velocity is
            // −25 along Z.
            Near(-25, Get<Vec3>("dragonVel").Z);
            Assert.Equal(BossState.FlyUp, PickAt(13f, 72));
            Assert.Equal(BossState.GrabDash, PickAt(15f, 0));
            Assert.Equal(BossState.FlyUp, PickAt(11f, 50));
        }

        [Fact]
        public void Dragon_FlyUpToAirAttack_DiveHurtsWithin6_5()
        {
            Set("playerPos", new Vec3(0, 0, 0));
            Set("dragonPos", new Vec3(0, 0, 10));
            State = BossState.FlyUp;
            // Capping the loop at 50 steps (2.5 s) makes a missing transition fail the next assert
            // rather than loop forever.
            for (int i = 0; i < 50 && State == BossState.FlyUp; i++) UpdateDragon(0.05f);
            Assert.Equal(BossState.AirAttack, State);
            Assert.Equal(12f, Get<Vec3>("dragonPos").Y);

            // 2.59 + 0.02 passes 2.6, so the air attack turns into a dive.
            this["stateTimer"] = 2.59f;
            UpdateDragon(0.02f);
            Assert.Equal(BossState.Dive, State);
            for (int i = 0; i < 100 && State == BossState.Dive; i++) UpdateDragon(0.02f);
            Assert.Equal(BossState.Stalk, State);
            // The dive lands next to the player and does 22 damage: 100 → 78.
            Assert.Equal(78f, this["playerHp"]);

            // A dive aimed at the player who then runs off lands harmlessly.
            this["invulnTimer"] = 0f;
            Set("dragonPos", new Vec3(0, 12, 10));
            Set("dragonVel", new Vec3(0, -32, 0));
            State = BossState.Dive;
            for (int i = 0; i < 100 && State == BossState.Dive; i++) UpdateDragon(0.02f);
            Assert.Equal(BossState.Stalk, State);
            Assert.Equal(78f, this["playerHp"]);
        }

        [Fact]
        public void Dragon_FireBreathHurtsWithin15_5AfterWindUp_WaitsOutInvulnerability()
        {
            Set("playerPos", new Vec3(0, 0, 0));
            Set("dragonPos", new Vec3(0, 0, 10));
            State = BossState.FireBreath;
            // Nothing is hit during the first 0.3 s. The burn lands by 0.4 s (100 → 84), and the
            // next 0.1 s does no harm while invulnerability lasts.
            UpdateDragon(0.3f);
            Assert.Equal(100f, this["playerHp"]);
            UpdateDragon(0.1f);
            Assert.Equal(84f, this["playerHp"]);
            UpdateDragon(0.1f);
            Assert.Equal(84f, this["playerHp"]);

            this["invulnTimer"] = 0f;
            // With invulnerability cleared, 16 units is past the 15.5 reach, so HP stays at 84.
            Set("dragonPos", new Vec3(0, 0, 16));
            UpdateDragon(0.1f);
            Assert.Equal(84f, this["playerHp"]);
        }
    }

    public class GrabTests : FormTest
    {
        public GrabTests()
        {
            Set("playerPos", new Vec3(0, 0, 0));
            Set("dragonPos", new Vec3(0, 0, 3));
            // A yaw of π faces −Z, toward the player at the origin.
            this["dragonYaw"] = (float)Math.PI;
            State = BossState.GrabDash;
        }

        [Fact]
        public void Grab_DashHoldsLowVulnerablePlayer_SpaceFrees()
        {
            // A player at height 2.5 is not grabbed, and neither is one with 0.3 s of
            // invulnerability. Only when both are cleared does the state become Grabbed.
            Set("playerPos", new Vec3(0, 2.5f, 0));
            UpdateDragon(0.001f);
            Assert.Equal(BossState.GrabDash, State);
            Set("playerPos", new Vec3(0, 0, 0));
            this["invulnTimer"] = 0.3f;
            UpdateDragon(0.001f);
            Assert.Equal(BossState.GrabDash, State);

            this["invulnTimer"] = 0f;
            UpdateDragon(0.001f);
            Assert.Equal(BossState.Grabbed, State);
            // The first update in Grabbed deals 12 damage, and UpdatePlayer then carries the
            // player up to Z 0.8, Y 4.4.
            UpdateDragon(0.001f);
            Assert.Equal(88f, this["playerHp"]);
            UpdatePlayer(0.001f);
            Vec3 p = Get<Vec3>("playerPos");
            Near(0.8, p.Z);
            Near(4.4, p.Y);

            // Holding space for 0.8 s breaks free: the dragon returns to Stalk, the player gets
            // 1.2 s of invulnerability, lands at Y 0, and bossShout is set.
            Hold("space", delegate { UpdatePlayer(0.8f); });
            Assert.Equal(BossState.Stalk, State);
            Near(1.2, this["invulnTimer"]);
            Assert.Equal(0f, Get<Vec3>("playerPos").Y);
            Assert.Equal("ВЫРВАЛСЯ?! НУ ДЕРЖИСЬ!", Get<string>("bossShout"));
        }

        [Fact]
        public void Grab_FourSwingsFree_ElseEndsAfter2_6s()
        {
            State = BossState.Grabbed;
            // swordSwing is reset before each of the four swings so that none is skipped as a
            // swing still in progress.
            for (int i = 0; i < 4; i++)
            {
                this["swordSwing"] = 0f;
                TryAttack();
            }
            UpdatePlayer(0.001f);
            Assert.Equal(BossState.Stalk, State);

            State = BossState.Grabbed;
            // 2.59 + 0.02 passes 2.6 and ends the grab, putting the dragon back at Y 0.
            this["stateTimer"] = 2.59f;
            UpdateDragon(0.02f);
            Assert.Equal(BossState.Stalk, State);
            Assert.Equal(0f, Get<Vec3>("dragonPos").Y);
        }
    }

    public class LowHpTests : FormTest
    {
        [Fact]
        public void LowHp_StartsHugChase_CatchGivesHugging()
        {
            // 36 − 12 = 24 switches the dragon to HugChase and sets a 6.5 s chase timer.
            this["playerHp"] = 36f;
            DamagePlayer(12f);
            Assert.Equal(BossState.HugChase, State);
            Assert.Equal(24f, this["playerHp"]);
            Assert.Equal(6.5f, this["hugChaseTimer"]);

            State = BossState.Stalk;
            this["invulnTimer"] = 0f;
            // 28 damage on 10 HP leaves 5 rather than 0. A further 10 damage after clearing
            // invulnerability leaves invulnTimer at 0.
            this["playerHp"] = 10f;
            DamagePlayer(28f);
            Assert.Equal(5f, this["playerHp"]);
            this["invulnTimer"] = 0f;
            DamagePlayer(10f);
            Assert.Equal(0f, this["invulnTimer"]);

            Set("playerPos", new Vec3(0, 0, 0));
            // Catching the player 3 units away starts Hugging, which sets HP to 1e-11 and blocks
            // new swings.
            Set("dragonPos", new Vec3(3, 0, 0));
            UpdateDragon(0.01f);
            Assert.Equal(BossState.Hugging, State);
            Assert.Equal(0.00000000001f, this["playerHp"]);
            TryAttack();
            Assert.Equal(0f, this["swordSwing"]);

            // During the hug, UpdatePlayer turns the view toward the dragon: atan2(3, 0) = π/2
            // here.
            this["playerYaw"] = 2f;
            UpdatePlayer(0.01f);
            Vec3 look = Get<Vec3>("dragonPos") - Get<Vec3>("playerPos");
            Near(Math.Atan2(look.X, look.Z), this["playerYaw"]);
        }

        [Fact]
        public void LowHp_OutrunChaseFor6_5s_DragonFliesAwayFromPlayer()
        {
            State = BossState.HugChase;
            // A chase timer of 0.01 runs out inside one 0.02 s step, which starts the fly-away.
            this["hugChaseTimer"] = 0.01f;
            Set("playerPos", new Vec3(0, 0, 10));
            Set("dragonPos", new Vec3(0, 0, 0));

            UpdateDragon(0.02f);
            Assert.Equal(BossState.OffendedFlyAway, State);
            Vec3 before = Get<Vec3>("dragonPos");
            for (int i = 0; i < 30; i++)
            {
                UpdateDragon(0.02f);
                Vec3 now = Get<Vec3>("dragonPos");
                // Every one of the 30 frames must end both farther from the player in XZ and
                // higher than the frame before.
                Assert.True((Get<Vec3>("playerPos") - now).LengthXZ() > (Get<Vec3>("playerPos") - before).LengthXZ(), "frame " + i + " closes in");
                Assert.True(now.Y > before.Y);
                before = now;
            }
        }
    }

    public class RestartTests : FormTest
    {
        [Fact]
        public void Restart_RPutsEveryValueBack_MouseCaptured()
        {
            string[] fields = { "playerPos", "playerVy", "playerYaw", "playerPitch", "playerHp", "stamina", "dashTimer",
                "invulnTimer", "swordSwing", "hurtFlash", "dragonPos", "dragonVel", "dragonYaw", "dragonHp", "state",
                "stateTimer", "grabEscapeProgress", "hugChaseTimer", "flyAwayAlpha", "bossShout", "shoutTimer", "victory" };
            // Snapshots the fresh form's values so the reset can be compared field by field with
            // Equals.
            object[] start = Array.ConvertAll(fields, Get<object>);

            Set("playerPos", new Vec3(5, 1, 5));
            Set("dragonPos", new Vec3(-3, 2, 7));
            Set("dragonVel", new Vec3(1, 1, 1));
            foreach (string f in new[] { "playerVy", "playerYaw", "playerPitch", "playerHp", "stamina", "dashTimer", "invulnTimer",
                "swordSwing", "hurtFlash", "dragonYaw", "dragonHp", "stateTimer", "grabEscapeProgress", "hugChaseTimer",
                "flyAwayAlpha", "shoutTimer" })
                this[f] = 3f;
            State = BossState.Hugging;
            Set("bossShout", "x");
            Set("victory", true);
            // Spawning particles and releasing the mouse mean R must also empty the particle list
            // and recapture the pointer.
            Call("SpawnParticles", new Vec3(0, 0, 0), Color.Red, 5, 1f, null, 0.7f);
            Call("ReleaseMouse");

            // Holding R for one tick must restore every listed field to its starting value.
            Hold("r", GameTick);
            for (int i = 0; i < fields.Length; i++)
                Assert.True(Equals(start[i], Get<object>(fields[i])), fields[i]);
            Assert.Empty(Get<System.Collections.Generic.List<Particle>>("particles"));
            Assert.True(Get<bool>("mouseCaptured"));
        }
    }
}
