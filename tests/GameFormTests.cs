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
        protected readonly GameForm Form = new GameForm();

        protected FormTest()
        {
            Form.Show();
        }

        public void Dispose()
        {
            Form.Dispose();
        }

        private static FieldInfo Field(string name)
        {
            return typeof(GameForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        }

        protected T Get<T>(string name)
        {
            return (T)Field(name).GetValue(Form);
        }

        protected void Set(string name, object value)
        {
            Field(name).SetValue(Form, value);
        }

        protected void Call(string method, params object[] args)
        {
            typeof(GameForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Form, args);
        }

        protected void UpdatePlayer(float dt) { Call("UpdatePlayer", dt); }
        protected void UpdateDragon(float dt) { Call("UpdateDragon", dt); }
        protected void TryAttack() { Call("TryAttack"); }
        protected void DamagePlayer(float amount) { Call("DamagePlayer", amount); }
        protected void Click() { Call("OnMouseDownHandler", Form, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)); }
        protected void GameTick() { Call("GameTick", Form, EventArgs.Empty); }

        protected BossState State
        {
            get { return Get<BossState>("state"); }
            set { Set("state", value); }
        }

        protected float this[string name]
        {
            get { return Get<float>(name); }
            set { Set(name, value); }
        }

        /// <summary>Holds the keys (xdotool names) down on the display while the action runs.</summary>
        protected static void Hold(string keys, Action action)
        {
            Xdotool("keydown " + keys);
            try { action(); }
            finally { Xdotool("keyup " + keys); }
        }

        private static void Xdotool(string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false }))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }

        protected static void Near(double expected, double actual)
        {
            Assert.InRange(actual, expected - 1e-3, expected + 1e-3);
        }

        /// <summary>A roll that Stalk's attack pick sees as given.</summary>
        protected class Roll : Random
        {
            private readonly int value;
            public Roll(int value) { this.value = value; }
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
            using (Bitmap bmp = new Bitmap(w, h))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    Call("OnPaint", new PaintEventArgs(g, new Rectangle(0, 0, w, h)));
                }

                // The dragon's red body, face on to the player, and its ivory horns near the centre.
                int body = 0, horns = 0;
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

    public class LowHpTests : FormTest
    {
        [Fact]
        public void LowHp_OutrunChaseFor6_5s_DragonFliesAwayFromPlayer()
        {
            State = BossState.HugChase;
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
                Assert.True((Get<Vec3>("playerPos") - now).LengthXZ() > (Get<Vec3>("playerPos") - before).LengthXZ(), "frame " + i + " closes in");
                Assert.True(now.Y > before.Y);
                before = now;
            }
        }
    }
}
