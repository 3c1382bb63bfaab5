/*
 * Runs a single-window, first-person boss fight against a dragon, drawn entirely with GDI+ on a
 * WinForms form. A 16 ms UI-thread timer drives GameTick, which polls the keyboard, advances the
 * player, then the dragon state machine, then the particles, counts down the shared timers and
 * invalidates the form so OnPaint can redraw. OnPaint builds every solid as camera-space quads,
 * sorts them far-to-near and fills them, then overlays particles, the sword and the HUD. Player
 * and dragon state live in fields shared by all of these methods, so the order of the update calls
 * inside GameTick matters. Combat ends at dragon HP 0, in a forced hug, or in a fly-away, and only
 * R restarts it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Collections.Generic;

namespace DragonBossFight3D
{
    /// <summary>
    /// Holds the whole game: input, simulation, software 3D projection and drawing. All mutation
    /// happens on the UI thread, through the Forms timer, mouse events and paint, so the fields
    /// need no locking.
    /// </summary>
    public class GameForm : Form
    {
        // ==================== ОБЩИЙ ТАЙМЕР 60 FPS ====================
        private Timer loopTimer;
        /// <summary>
        /// Timestamp of the previous tick; GameTick measures the real frame time against it.
        /// </summary>
        private DateTime lastTime;
        /// <summary>
        /// One generator shared by particle scatter, boss attack choice and heart spawning.
        /// </summary>
        private Random rnd;

        // ==================== ИГРОК (FPS VIEW) ====================
        private Vec3 playerPos;
        /// <summary>
        /// Positive values move the player up; gravity in UpdatePlayer removes 28 units per second
        /// each second.
        /// </summary>
        private float playerVy;           // вертикальная скорость прыжка
        private float playerYaw;          // угол горизонтального обзора (радианы)
        private float playerPitch;        // угол вертикального обзора (радианы)
        /// <summary>
        /// DamagePlayer never leaves this below 5, and any hit that brings it to 24 or less starts
        /// the hug chase.
        /// </summary>
        private float playerHp;
        private float maxPlayerHp = 100f;
        /// <summary>
        /// Ranges 0 to 100; a dash costs 30 and regeneration is capped at 100.
        /// </summary>
        private float stamina = 100f;
        /// <summary>
        /// Seconds left in the current dash; while positive, speed rises to 29 and a sword hit
        /// deals 45 instead of 28.
        /// </summary>
        private float dashTimer = 0f;
        /// <summary>
        /// Seconds of immunity; DamagePlayer ignores hits and GrabDash cannot grab while it is
        /// positive.
        /// </summary>
        private float invulnTimer = 0f;
        /// <summary>
        /// Runs from 1 down to 0 after each swing; it serves both as the attack cooldown and as the
        /// sword's animation phase.
        /// </summary>
        private float swordSwing = 0f;
        /// <summary>
        /// Starts at 1 on each hit and decays to 0 in 0.4 s; it sets the alpha of the red overlay.
        /// </summary>
        private float hurtFlash = 0f;
        /// <summary>
        /// Phase accumulator for head and sword bobbing; it is reset to 0 whenever the player stops
        /// or leaves the ground.
        /// </summary>
        private float walkBob = 0f;

        // Захват мыши
        private bool mouseCaptured = false;
        /// <summary>
        /// Set around the programmatic cursor warp so OnMouseMoveHandler skips mouse moves while it
        /// is raised.
        /// </summary>
        private bool ignoreMouseEvent = false;

        // ==================== ДРАКОНИЦА ====================
        private Vec3 dragonPos;
        /// <summary>
        /// Read only by GrabDash and Dive, which set it once on entry and then move the dragon
        /// along it at a constant rate.
        /// </summary>
        private Vec3 dragonVel;
        /// <summary>
        /// Uses the same convention as the player: facing is (sin yaw, 0, cos yaw), so π faces -Z,
        /// toward the player's start.
        /// </summary>
        private float dragonYaw = (float)Math.PI;
        private float dragonHp;
        private float maxDragonHp = 450f;
        private BossState state = BossState.Stalk;
        /// <summary>
        /// Seconds spent in the current timed state; every transition in the switch resets it.
        /// </summary>
        private float stateTimer = 0f;
        /// <summary>
        /// Drives the wing flap and tail wave, and runs faster (11 versus 5 per second) while the
        /// dragon is above 0.5 height.
        /// </summary>
        private float wingPhase = 0f;

        // Захват и обнимашки
        private float grabEscapeProgress = 0f;
        /// <summary>
        /// Countdown for HugChase: if it reaches 0 before the dragon closes to 3.2 units, the
        /// dragon flies away.
        /// </summary>
        private float hugChaseTimer = 0f;
        private float flyAwayAlpha = 0f; // fade в конце
        /// <summary>
        /// Text shown while shoutTimer is positive; a new Shout replaces it.
        /// </summary>
        private string bossShout = "";
        private float shoutTimer = 0f;
        /// <summary>
        /// Once set, attacks stop, damage is ignored and the dragon only sinks to the ground until
        /// a reset.
        /// </summary>
        private bool victory = false;

        // ==================== ЧАСТИЦЫ ====================
        private List<Particle> particles = new List<Particle>();

        // ==================== КОЛОННЫ ====================
        private List<Vec3> pillars = new List<Vec3>();

        // ==================== WINAPI ДЛЯ ЧТЕНИЯ КЛАВИШ ====================
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// Sets window size and initial state, lays out the pillars and wires input events; the
        /// game loop starts only in Load, once a window handle exists for cursor capture.
        /// </summary>
        public GameForm()
        {
            this.Text = "Dragon Boss Fight 3D - C# 5";
            this.ClientSize = new Size(1100, 720);
            this.MinimumSize = new Size(800, 560);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.DoubleBuffered = true;
            this.BackColor = Color.FromArgb(18, 12, 26);

            rnd = new Random();

            // Инициализация игрока
            playerPos = new Vec3(0, 0, -24);
            playerVy = 0;
            playerYaw = 0f;       // смотрит в +Z (на дракона)
            playerPitch = 0.05f;  // чуть вверх
            playerHp = maxPlayerHp;

            // Инициализация дракона
            dragonPos = new Vec3(0, 0, 18);
            dragonVel = new Vec3(0, 0, 0);
            dragonYaw = (float)Math.PI;
            dragonHp = maxDragonHp;

            // Колонны по кругу
            for (int i = 0; i < 8; i++)
            {
                // Eight pillars at 45° steps on a radius-34 ring: i=0 gives (34,0,0) and i=1 gives
                // about (24.04,0,24.04).
                float a = i * (float)Math.PI / 4f;
                pillars.Add(new Vec3((float)Math.Cos(a) * 34, 0, (float)Math.Sin(a) * 34));
            }

            // События мыши (для FPS-обзора)
            this.MouseMove += OnMouseMoveHandler;
            this.MouseDown += OnMouseDownHandler;
            // Losing focus or closing shows the cursor again so it is not left hidden outside the
            // game.
            this.Deactivate += (s, e) => ReleaseMouse();
            this.FormClosing += (s, e) => ReleaseMouse();

            // Начинаем игру при загрузке
            this.Load += (s, e) =>
            {
                // Created in Load rather than in the constructor because CaptureMouse needs
                // IsHandleCreated, and lastTime must be fresh so the first dt is small.
                CaptureMouse();
                lastTime = DateTime.Now;
                loopTimer = new Timer();
                // 16 ms is roughly 60 ticks per second; GameTick measures its own dt, so late
                // ticks stay correct.
                loopTimer.Interval = 16;
                loopTimer.Tick += GameTick;
                loopTimer.Start();
            };
        }

        // ==================== УПРАВЛЕНИЕ МЫШЬЮ ====================
        private void CaptureMouse()
        {
            // Hides the cursor and snaps it to the client centre, which mouse-look treats as the
            // zero point. A second call, or a call before the handle exists, does nothing.
            if (mouseCaptured || !this.IsHandleCreated) return;
            try
            {
                Cursor.Hide();
                mouseCaptured = true;
                CenterCursor();
            }
            catch { }
        }

        private void ReleaseMouse()
        {
            // Undoes CaptureMouse; it is called on Escape, on deactivation and on closing, and
            // does nothing if the mouse is not captured.
            if (!mouseCaptured) return;
            try
            {
                Cursor.Show();
                mouseCaptured = false;
            }
            catch { }
        }

        /// <summary>
        /// Warps the cursor to the client centre in screen coordinates, so the next MouseMove
        /// offset is the pure mouse delta.
        /// </summary>
        private void CenterCursor()
        {
            if (!mouseCaptured || !this.IsHandleCreated) return;
            try
            {
                Point c = this.PointToScreen(new Point(ClientSize.Width / 2, ClientSize.Height / 2));
                // The flag is set for the duration of the warp and is cleared again on both the
                // normal path and the exception path.
                ignoreMouseEvent = true;
                Cursor.Position = c;
                ignoreMouseEvent = false;
            }
            catch { ignoreMouseEvent = false; }
        }

        private bool IsKeyDown(Keys k)
        {
            // The high bit 0x8000 of the returned short means the key is down at the moment of the
            // call, so holding a key acts on every tick.
            return (GetAsyncKeyState((int)k) & 0x8000) != 0;
        }

        /// <summary>
        /// Turns each mouse offset from the client centre into yaw and pitch, then recentres the
        /// cursor so the following event again starts from the centre.
        /// </summary>
        private void OnMouseMoveHandler(object sender, MouseEventArgs e)
        {
            if (!mouseCaptured || ignoreMouseEvent) return;

            int centerX = ClientSize.Width / 2;
            int centerY = ClientSize.Height / 2;
            int dx = e.X - centerX;
            int dy = e.Y - centerY;

            // An event at exactly the centre carries no motion; returning here also skips a
            // needless warp.
            if (dx == 0 && dy == 0) return;

            // Radians per pixel: a 100-pixel sideways move turns the view by 0.32 rad, about 18°.
            float sens = 0.0032f;   // чувствительность мыши
            playerYaw += dx * sens;
            playerPitch -= dy * sens;

            // Ограничиваем pitch, чтобы не переворачиваться
            if (playerPitch > 1.25f) playerPitch = 1.25f;
            if (playerPitch < -1.25f) playerPitch = -1.25f;

            CenterCursor();
        }

        private void OnMouseDownHandler(object sender, MouseEventArgs e)
        {
            if (!mouseCaptured)
            {
                // The first click on an uncaptured window only captures the mouse, so it never
                // swings the sword.
                CaptureMouse();
                return;
            }
            if (e.Button == MouseButtons.Left)
            {
                TryAttack();
            }
        }

        // ==================== АТАКА ПЕРСОНАЖА ====================
        private void TryAttack()
        {
            // No attacks during the hug, the fly-away or after victory; these are end states that
            // only R leaves.
            if (state == BossState.Hugging || state == BossState.OffendedFlyAway || victory) return;
            // Acts as a cooldown: swordSwing falls 3.5 per second, so a new swing is possible
            // about 0.27 s after the last one, even while F is held down.
            if (swordSwing > 0.05f) return;

            swordSwing = 1f;

            // Если нас схватили за тело — атака тратится на вырывание
            if (state == BossState.Grabbed)
            {
                // While grabbed, four swings (4 × 0.25) fill the escape meter, which UpdatePlayer
                // checks against 1.
                grabEscapeProgress += 0.25f;
                SpawnParticles(dragonPos + new Vec3(0, 2.5f, 0), Color.Gold, 6, 4f);
                return;
            }

            // Вектор взгляда игрока (горизонтальный, XZ)
            Vec3 forward = new Vec3((float)Math.Sin(playerYaw), 0, (float)Math.Cos(playerYaw));

            // Хитбокс дракона
            Vec3 toDragon = dragonPos + new Vec3(0, 1.5f, 0) - (playerPos + new Vec3(0, 1.5f, 0));
            // The same 1.5 height is added to both ends, so it cancels out and the vertical part
            // of toDragon is just the height difference.
            float dist = toDragon.Length();

            // The hit needs the target within 8.5 units and the dragon below 4.5 height; during
            // FlyUp and AirAttack the dragon is out of reach.
            if (dist < 8.5f && dragonPos.Y < 4.5f)
            {
                // Dot product: насколько ты прямо смотришь на дракона
                Vec3 toDragonNorm = toDragon.Normalize();
                // Only the horizontal parts are used. Because toDragonNorm is normalised in 3D, a
                // height difference slightly shrinks the dot value.
                float dot = forward.X * toDragonNorm.X + forward.Z * toDragonNorm.Z;

                // A dot value above 0.35 means the dragon lies within about 69.5° of the view
                // direction.
                if (dot > 0.35f)
                {
                    // At 450 HP the dragon falls after 17 normal hits (16 × 28 = 448), or after 10
                    // hits landed while dashing.
                    float dmg = dashTimer > 0 ? 45f : 28f;
                    dragonHp -= dmg;
                    SpawnParticles(dragonPos + new Vec3(0, 2.2f, 0), Color.OrangeRed, 16, 7f);

                    // HP is clamped at 0 so the HUD never shows a negative value; victory then
                    // freezes the fight.
                    if (dragonHp <= 0)
                    {
                        dragonHp = 0;
                        victory = true;
                        Shout("КАК?! ТЫ ПОБЕДИЛ ДРАКОНИЦУ?!", 6f);
                        SpawnParticles(dragonPos + new Vec3(0, 2f, 0), Color.Gold, 60, 12f);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces any current shout. Durations of 999 s used for the end states keep the text
        /// shown until a reset.
        /// </summary>
        private void Shout(string text, float duration)
        {
            bossShout = text;
            shoutTimer = duration;
        }

        // ==================== ПЕРЕЗАПУСК ====================
        private void ResetGame()
        {
            // Must match the constructor's starting values field for field; the max HP values and
            // the pillars are not touched.
            playerPos = new Vec3(0, 0, -24);
            playerVy = 0;
            playerYaw = 0;
            playerPitch = 0.05f;
            playerHp = maxPlayerHp;
            stamina = 100;
            dashTimer = 0;
            invulnTimer = 0;
            swordSwing = 0;
            hurtFlash = 0;

            dragonPos = new Vec3(0, 0, 18);
            dragonVel = new Vec3(0, 0, 0);
            dragonYaw = (float)Math.PI;
            dragonHp = maxDragonHp;
            state = BossState.Stalk;
            stateTimer = 0;
            grabEscapeProgress = 0;
            hugChaseTimer = 0;
            flyAwayAlpha = 0f;
            bossShout = "";
            shoutTimer = 0f;
            victory = false;
            particles.Clear();

            // Reset also recaptures the mouse, so R resumes mouse-look after an Escape.
            CaptureMouse();
        }

        // ==================== ОСНОВНОЙ ИГРОВОЙ ЦИКЛ ====================
        private void GameTick(object sender, EventArgs e)
        {
            // Measures real elapsed seconds. A stall, for example 200 ms, is clamped to 0.05 so
            // objects cannot jump through hitboxes, and a reading under 1 ms is replaced by 0.016.
            DateTime now = DateTime.Now;
            float dt = (float)(now - lastTime).TotalSeconds;
            lastTime = now;

            if (dt > 0.05f) dt = 0.05f;
            if (dt < 0.001f) dt = 0.016f;

            // Клавиши управления
            if (IsKeyDown(Keys.Escape)) ReleaseMouse();
            // Returns straight away, so no update or repaint happens on this tick; holding R keeps
            // the game reset on every tick.
            if (IsKeyDown(Keys.R)) { ResetGame(); return; }

            // The player moves first, so the dragon states read this tick's player position, while
            // a grabbed player is pinned to last tick's dragon position.
            UpdatePlayer(dt);
            UpdateDragon(dt);
            UpdateParticles(dt);

            // Таймеры UI
            if (shoutTimer > 0) shoutTimer -= dt;
            // These countdowns run after the updates, so a timer set during this tick already
            // loses one dt before the next paint.
            if (hurtFlash > 0) hurtFlash -= dt * 2.5f;
            if (swordSwing > 0) swordSwing -= dt * 3.5f;
            if (invulnTimer > 0) invulnTimer -= dt;
            if (dashTimer > 0) dashTimer -= dt;

            // Only requests a repaint; drawing happens in OnPaint when WinForms processes it.
            Invalidate();
        }

        // ==================== ОБНОВЛЕНИЕ ИГРОКА ====================
        private void UpdatePlayer(float dt)
        {
            // Applies the arrow keys and keyboard attack, then branches on boss state: the hug
            // forces the view, a grab pins the body, and otherwise normal movement applies.
            float rotSpeed = 2.2f;

            // Поворот обзора (Стрелки)
            if (IsKeyDown(Keys.Left)) playerYaw -= rotSpeed * dt;
            if (IsKeyDown(Keys.Right)) playerYaw += rotSpeed * dt;
            // Arrow pitch moves at 1.6 rad/s and uses the same ±1.25 limits as mouse-look.
            if (IsKeyDown(Keys.Up)) playerPitch = Math.Min(1.25f, playerPitch + 1.6f * dt);
            if (IsKeyDown(Keys.Down)) playerPitch = Math.Max(-1.25f, playerPitch - 1.6f * dt);

            // Удар с клавиатуры
            if (IsKeyDown(Keys.F) || IsKeyDown(Keys.Return)) TryAttack();

            // The view is rewritten every tick, which cancels any mouse or arrow input while
            // hugged.
            if (state == BossState.Hugging)
            {
                // Взгляд принудительно направлен в морду дракона
                Vec3 lookAtD = dragonPos - playerPos;
                // Atan2(x, z) is the inverse of the (sin, cos) facing convention, so the yaw
                // points straight at the dragon.
                float lookAngle = (float)Math.Atan2(lookAtD.X, lookAtD.Z);
                playerYaw = lookAngle;
                playerPitch = 0.12f;
            }
            else if (state == BossState.Grabbed)
            {
                // Puts the player 2.2 units in front of the dragon's face and 1.2 above it; with
                // the dragon hovering at 3.2, that is Y 4.4.
                playerPos = dragonPos + new Vec3(
                    (float)Math.Sin(dragonYaw) * 2.2f,
                    1.2f,
                    (float)Math.Cos(dragonYaw) * 2.2f
                );
                // Проверка нажатия пробела для освобождения
                if (IsKeyDown(Keys.Space))
                {
                    // Holding Space fills the meter at 1.4 per second, so it frees the player in
                    // about 0.71 s; sword swings add to the same meter.
                    grabEscapeProgress += dt * 1.4f;
                }
                if (grabEscapeProgress >= 1f)
                {
                    // Escaping returns the dragon to Stalk, drops both to the ground and grants
                    // 1.2 s of immunity, so GrabDash cannot grab again at once.
                    state = BossState.Stalk;
                    stateTimer = 0f;
                    invulnTimer = 1.2f;
                    playerPos.Y = 0;
                    dragonPos.Y = 0f;
                    Shout("ВЫРВАЛСЯ?! НУ ДЕРЖИСЬ!", 2.5f);
                }
            }
            else
            {
                // Обычное движение
                Vec3 forward = new Vec3((float)Math.Sin(playerYaw), 0, (float)Math.Cos(playerYaw));
                // A right-hand vector perpendicular to forward: at yaw 0, forward is +Z and right
                // is +X.
                Vec3 right = new Vec3((float)Math.Cos(playerYaw), 0, -(float)Math.Sin(playerYaw));

                Vec3 input = new Vec3(0, 0, 0);
                if (IsKeyDown(Keys.W)) input = input + forward;
                if (IsKeyDown(Keys.S)) input = input - forward;
                if (IsKeyDown(Keys.D)) input = input + right;
                if (IsKeyDown(Keys.A)) input = input - right;

                // Normalising makes diagonal input, such as W+D giving length √2, no faster than a
                // single direction.
                bool walking = input.LengthXZ() > 0.01f;
                if (walking) input = input.Normalize();

                // Рывок (Shift)
                if ((IsKeyDown(Keys.ShiftKey) || IsKeyDown(Keys.LShiftKey)) && stamina >= 30 && dashTimer <= 0 && walking)
                {
                    // A dash needs at least 30 stamina, no dash in progress and movement input; it
                    // lasts 0.24 s, about 7 units at speed 29, and its 0.35 s of immunity outlasts
                    // it.
                    stamina -= 30;
                    dashTimer = 0.24f;
                    invulnTimer = 0.35f;
                    SpawnParticles(playerPos + new Vec3(0, 0.5f, 0), Color.Cyan, 10, 5f);
                }
                else
                {
                    // Stamina returns at 24 per second whenever no dash starts this tick,
                    // including while a dash is still running.
                    stamina = Math.Min(100, stamina + 24 * dt);
                }

                // Walking at 13.5 is slower than the HugChase speed of 14.8, so only dashes can
                // outrun the chase.
                float speed = (dashTimer > 0) ? 29f : 13.5f;
                playerPos = playerPos + input * (speed * dt);

                // Прыжок (Пробел)
                if (IsKeyDown(Keys.Space) && playerPos.Y <= 0.01f)
                {
                    // Only possible when standing on the ground. With a launch speed of 11.5 and
                    // gravity of 28, the jump peaks after 0.41 s at about 2.36 height, just above
                    // GrabDash's 2.2 limit.
                    playerVy = 11.5f;
                }

                // Gravity is applied every tick, and the ground check below cancels it.
                playerVy -= 28f * dt;
                playerPos.Y += playerVy * dt;

                if (playerPos.Y < 0)
                {
                    playerPos.Y = 0;
                    playerVy = 0;
                }

                // Bobbing advances at 11 rad/s when walking and 18 when dashing, but only on the
                // ground.
                if (walking && playerPos.Y <= 0.05f) walkBob += dt * ((dashTimer > 0) ? 18f : 11f);
                else walkBob = 0;

                // Границы арены
                float rDist = playerPos.LengthXZ();
                // Pushes the player back onto the radius-42 circle along the same direction: at
                // (50,0,0) the factor is 0.84, giving (42,0,0).
                if (rDist > 42f)
                {
                    float sc = 42f / rDist;
                    playerPos.X *= sc;
                    playerPos.Z *= sc;
                }
            }
        }

        // ==================== УРОН ИГРОКУ ====================
        private void DamagePlayer(float amount)
        {
            // Single entry point for player damage. Immunity and the hug, fly-away and victory
            // states block it, and a successful hit starts 0.7 s of immunity, so repeated calls
            // land at most once per 0.7 s.
            if (invulnTimer > 0 || state == BossState.HugChase || state == BossState.Hugging || state == BossState.OffendedFlyAway || victory) return;

            playerHp -= amount;
            invulnTimer = 0.7f;
            hurtFlash = 1f;
            SpawnParticles(playerPos + new Vec3(0, 1.5f, 0), Color.Red, 14, 6f);

            // Example: at 30 HP a 16-point breath leaves 14, which starts the chase; at 8 HP the
            // same hit would give -8, which is raised to 5.
            if (playerHp <= 24f)
            {
                if (playerHp < 5f) playerHp = 5f;
                state = BossState.HugChase;
                hugChaseTimer = 6.5f;
                // Pulls the dragon to the ground in case it was in the air, so the chase starts
                // level with the player.
                dragonPos.Y = 0f;
                Shout("ОЙ, ТЫ ТАКОЙ МИЛЫЙ КОГДА СЛАБЫЙ! ИДИ ОБНИМУ!", 4.5f);
            }
        }

        // ==================== ОБНОВЛЕНИЕ ДРАКОНА ====================
        private void UpdateDragon(float dt)
        {
            // Runs even after victory so the wings keep moving while the dragon sinks.
            wingPhase += dt * ((dragonPos.Y > 0.5f) ? 11f : 5f);

            if (victory)
            {
                // After victory the dragon only descends at 6 units/s to the ground; no other
                // state runs.
                dragonPos.Y = Math.Max(0, dragonPos.Y - 6f * dt);
                return;
            }

            // Computed once from the player's already updated position; distances are horizontal
            // only, so jumping does not change them.
            Vec3 toP = playerPos - dragonPos;
            float distP = toP.LengthXZ();
            float angToPlayer = (float)Math.Atan2(toP.X, toP.Z);

            if (state == BossState.Hugging)
            {
                // Здоровье игрока удерживается на 0.00000000001
                playerHp = 0.00000000001f;
                // Крошечные розовые сердечки от метровых объятий
                if (rnd.NextDouble() < 0.35)
                {
                    // About 35% of ticks add two pink particles scattered within ±1.5 around the
                    // dragon, at heights 2.5 to 4.5.
                    SpawnParticles(
                        dragonPos + new Vec3((float)(rnd.NextDouble() - 0.5) * 3, 2.5f + (float)rnd.NextDouble() * 2, (float)(rnd.NextDouble() - 0.5) * 3),
                        Color.HotPink, 2, 3f
                    );
                }
            }
            else if (state == BossState.OffendedFlyAway)
            {
                // Взлетает навсегда
                dragonPos.Y += 11f * dt;
                // Moves opposite to its facing; its yaw was set toward the player when the chase
                // expired, so it flies up and away from them.
                dragonPos.X -= (float)Math.Sin(dragonYaw) * 8f * dt;
                dragonPos.Z -= (float)Math.Cos(dragonYaw) * 8f * dt;
                flyAwayAlpha = Math.Min(1f, flyAwayAlpha + dt * 0.45f);
            }
            else if (state == BossState.HugChase)
            {
                // Преследует со скоростью 14.8
                dragonYaw = angToPlayer;
                // Heads straight at the player's horizontal position at 14.8 units/s, which is
                // outside the radius-41 clamp applied to the other states.
                Vec3 dirP = new Vec3(toP.X, 0, toP.Z).Normalize();
                dragonPos = dragonPos + dirP * (14.8f * dt);
                hugChaseTimer -= dt;

                if (rnd.NextDouble() < 0.3) SpawnParticles(dragonPos + new Vec3(0, 2.5f, 0), Color.HotPink, 1, 3f);

                // A catch snaps the dragon 2.5 units in front of the player's view and turns it to
                // face back, so the forced camera in UpdatePlayer looks at its face.
                if (distP < 3.2f)
                {
                    state = BossState.Hugging;
                    playerHp = 0.00000000001f;
                    dragonPos = playerPos + new Vec3(
                        (float)Math.Sin(playerYaw) * 2.5f,
                        0,
                        (float)Math.Cos(playerYaw) * 2.5f
                    );
                    // Adding π reverses the player's yaw, so the dragon faces the player.
                    dragonYaw = playerYaw + (float)Math.PI;
                    Shout("завтра она сказала тебе на чай прийти лошара!", 999f);
                    SpawnParticles(dragonPos + new Vec3(0, 2.2f, 0), Color.DeepPink, 45, 8f);
                }
                else if (hugChaseTimer <= 0f)
                {
                    // Running out the clock ends the fight in the fly-away; the 999 s shout stays
                    // until a reset.
                    state = BossState.OffendedFlyAway;
                    dragonYaw = angToPlayer;
                    Shout("НУ И ИДИ ТЫ! БОЛЬШЕ НЕ ПОДОЙДУ!", 999f);
                }
            }
            else
            {
                // Only the states in this switch use stateTimer; the hug states above keep their
                // own timers.
                stateTimer += dt;

                switch (state)
                {
                    // Faces the player, closes in at 8.5 units/s until within 9, then circles
                    // sideways at 6.5 units/s, and chooses an attack every 2.4 s.
                    case BossState.Stalk:
                        dragonYaw = angToPlayer;
                        if (distP > 9f)
                        {
                            Vec3 dirP = new Vec3(toP.X, 0, toP.Z).Normalize();
                            dragonPos = dragonPos + dirP * (8.5f * dt);
                        }
                        else
                        {
                            // (cos yaw, 0, -sin yaw) is at right angles to the facing (sin yaw, 0,
                            // cos yaw), so the dragon strafes around the player.
                            Vec3 tangent = new Vec3(
                                (float)Math.Cos(dragonYaw),
                                0,
                                -(float)Math.Sin(dragonYaw)
                            );
                            dragonPos = dragonPos + tangent * (6.5f * dt);
                        }

                        if (stateTimer > 2.4f)
                        {
                            stateTimer = 0;
                            // Under 12 units: 38% fire, else fly. From 12 to 15: 38% fire, 34%
                            // grab dash, 28% fly. At 15 or more: 72% grab dash, 28% fly.
                            int pick = rnd.Next(100);
                            if (distP < 15f && pick < 38)
                            {
                                state = BossState.FireBreath;
                                Shout("ПОГРЕЙСЯ В МОЕМ ПЛАМЕНИ!", 2.2f);
                            }
                            else if (distP >= 12f && pick < 72)
                            {
                                // The dash direction is fixed now at 25 units/s horizontally, so
                                // sidestepping after the shout avoids it.
                                state = BossState.GrabDash;
                                dragonVel = new Vec3(toP.X, 0, toP.Z).Normalize() * 25f;
                                Shout("А НУ ИДИ СЮДА!", 1.8f);
                            }
                            else
                            {
                                state = BossState.FlyUp;
                                Shout("ПОСМОТРИМ КАК ТЫ УВЕРНЕШЬСЯ СВЕРХУ!", 2.5f);
                            }
                        }
                        break;

                    case BossState.FireBreath:
                        dragonYaw = angToPlayer;
                        // Flames start 3.5 units ahead of the body at mouth height 2.8 and are
                        // aimed at the player's chest height.
                        Vec3 flameOrigin = dragonPos + new Vec3(
                            (float)Math.Sin(dragonYaw) * 3.5f,
                            2.8f,
                            (float)Math.Cos(dragonYaw) * 3.5f
                        );

                        Vec3 toTarget = (playerPos + new Vec3(0, 1.2f, 0) - flameOrigin).Normalize();
                        // Three particles per tick, each with a slightly jittered direction,
                        // travelling at 24 units/s for 0.75 s, about 18 units of reach.
                        for (int i = 0; i < 3; i++)
                        {
                            Vec3 perturb = new Vec3(
                                (float)(rnd.NextDouble() - 0.5) * 0.28f,
                                (float)(rnd.NextDouble() - 0.5) * 0.18f,
                                (float)(rnd.NextDouble() - 0.5) * 0.28f
                            );
                            SpawnParticles(
                                flameOrigin,
                                rnd.Next(2) == 0 ? Color.OrangeRed : Color.Gold,
                                1, 0,
                                (toTarget + perturb) * 24f,
                                0.75f
                            );
                        }

                        // Damage begins after a 0.35 s wind-up and reaches 15.5 units in every
                        // direction, not only along the cone.
                        if (distP < 15.5f && stateTimer > 0.35f)
                        {
                            DamagePlayer(16f);
                        }

                        // The breath lasts 2.3 s in total before returning to Stalk.
                        if (stateTimer > 2.3f)
                        {
                            state = BossState.Stalk;
                            stateTimer = 0;
                        }
                        break;

                    case BossState.FlyUp:
                        dragonYaw = angToPlayer;
                        // Climbs at 11 units/s to a height of 12, about 1.1 s, while tracking the
                        // player's bearing.
                        dragonPos.Y += 11f * dt;
                        if (dragonPos.Y >= 12f)
                        {
                            dragonPos.Y = 12f;
                            state = BossState.AirAttack;
                            stateTimer = 0;
                        }
                        break;

                    case BossState.AirAttack:
                        // Circles at height 12, strafing at 10 units/s, the same way Stalk strafes
                        // up close.
                        dragonYaw = angToPlayer;
                        Vec3 flyMove = new Vec3(
                            (float)Math.Cos(dragonYaw),
                            0,
                            -(float)Math.Sin(dragonYaw)
                        );
                        dragonPos = dragonPos + flyMove * (10f * dt);

                        // Fires when stateTimer × 3 crosses an integer, three times per second:
                        // going from 0.32 to 0.34, the values 0.96 and 1.02 truncate to 0 and 1,
                        // so one volley fires.
                        if ((int)(stateTimer * 3) != (int)((stateTimer - dt) * 3))
                        {
                            Vec3 spitOrigin = dragonPos + new Vec3(0, 1.5f, 0);
                            Vec3 aim = (playerPos - spitOrigin).Normalize();
                            SpawnParticles(spitOrigin, Color.Orange, 12, 3f, aim * 28f, 1.1f);
                            // The spit hurts any player within 14 horizontal units, whether or not
                            // the particles reach them.
                            if (distP < 14f) DamagePlayer(14f);
                        }

                        if (stateTimer > 2.6f)
                        {
                            state = BossState.Dive;
                            stateTimer = 0;
                            // The full 3D direction toward the player at 32 units/s; the dive
                            // starts at height 12 and the player's stays far lower, so the
                            // vertical part always points down.
                            dragonVel = (playerPos - dragonPos).Normalize() * 32f;
                        }
                        break;

                    case BossState.Dive:
                        // Flies in a straight line until reaching the ground, with no time limit;
                        // landing damage uses the distance measured before this tick's move.
                        dragonPos = dragonPos + dragonVel * dt;
                        if (dragonPos.Y <= 0f)
                        {
                            dragonPos.Y = 0f;
                            SpawnParticles(dragonPos, Color.OrangeRed, 35, 11f);
                            if (distP < 6.5f) DamagePlayer(22f);
                            state = BossState.Stalk;
                            stateTimer = 0;
                        }
                        break;

                    case BossState.GrabDash:
                        // A grab needs horizontal distance under 3.4, the player below 2.2 height
                        // (a jump clears it) and no immunity (a dash dodges it); otherwise the
                        // dash ends after 1.05 s or near the arena edge.
                        dragonPos = dragonPos + dragonVel * dt;
                        if (distP < 3.4f && playerPos.Y < 2.2f && invulnTimer <= 0f)
                        {
                            state = BossState.Grabbed;
                            stateTimer = 0;
                            grabEscapeProgress = 0f;
                            Shout("ПОПАЛСЯ! ЖМИ SPACE ЧТОБЫ ВЫРВАТЬСЯ!", 3f);
                        }
                        else if (stateTimer > 1.05f || dragonPos.LengthXZ() > 41f)
                        {
                            state = BossState.Stalk;
                            stateTimer = 0;
                        }
                        break;

                    case BossState.Grabbed:
                        // Keeps the dragon hovering at 3.2 for the whole grab; UpdatePlayer pins
                        // the player to it.
                        dragonPos.Y = 3.2f;
                        // Called every tick, but the 0.7 s immunity that each hit sets limits it
                        // to about 12 damage per 0.7 s.
                        DamagePlayer(12f);
                        // If the player has not escaped, the dragon lets go after 2.6 s and both
                        // return to the ground.
                        if (stateTimer > 2.6f)
                        {
                            state = BossState.Stalk;
                            stateTimer = 0;
                            dragonPos.Y = 0f;
                            playerPos.Y = 0f;
                        }
                        break;
                }

                // Арена для дракона
                float rad = dragonPos.LengthXZ();
                // The same rescale as the player's boundary, at radius 41.
                if (rad > 41f)
                {
                    float mul = 41f / rad;
                    dragonPos.X *= mul;
                    dragonPos.Z *= mul;
                }
            }
        }

        // ==================== ЧАСТИЦЫ ====================
        private void SpawnParticles(Vec3 pos, Color col, int count, float speed, Vec3? customVel = null, float life = 0.7f)
        {
            // Adds count particles at pos. Without customVel, each gets a random velocity with X
            // and Z in [-speed, speed) and Y in [1, speed+1).
            for (int i = 0; i < count; i++)
            {
                // A custom velocity is shared by every particle in the call; FireBreath passes
                // speed 0 with it.
                Vec3 v = customVel ?? new Vec3(
                    (float)(rnd.NextDouble() - 0.5) * 2 * speed,
                    (float)rnd.NextDouble() * speed + 1,
                    (float)(rnd.NextDouble() - 0.5) * 2 * speed
                );
                // Life and MaxLife start equal; size is random between 0.35 and 0.7 world units.
                particles.Add(new Particle
                {
                    Pos = pos,
                    Vel = v,
                    Col = col,
                    Life = life,
                    MaxLife = life,
                    Size = 0.35f + (float)rnd.NextDouble() * 0.35f
                });
            }
        }

        private void UpdateParticles(float dt)
        {
            // Iterates backwards so that RemoveAt does not shift the elements still to be visited.
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                particles[i].Pos = particles[i].Pos + particles[i].Vel * dt;
                particles[i].Life -= dt;
                if (particles[i].Life <= 0) particles.RemoveAt(i);
            }
        }

        // ==================== 3D ПРОЕКЦИЯ ====================
        private bool WorldToCamera(Vec3 world, out Vec3 cam)
        {
            // Uses the same walkBob phase as the sword, so view and blade bob together by up to
            // ±0.14 units.
            float bobOffset = (float)Math.Sin(walkBob) * 0.14f;
            Vec3 eye = playerPos + new Vec3(0, 2.2f + bobOffset, 0);
            // The eye sits 2.2 above the player's feet.
            Vec3 rel = world - eye;

            // Поворот вокруг оси Y (Yaw)
            float cosY = (float)Math.Cos(-playerYaw);
            float sinY = (float)Math.Sin(-playerYaw);
            // Rotates by -yaw so the view direction becomes +Z: a point d ahead at yaw y maps to
            // x1 = 0, z1 = d.
            float x1 = rel.X * cosY + rel.Z * sinY;
            float z1 = -rel.X * sinY + rel.Z * cosY;

            // Поворот вокруг оси X (Pitch)
            float cosP = (float)Math.Cos(playerPitch);
            float sinP = (float)Math.Sin(playerPitch);
            // Pitch rotation: a positive pitch pushes points down the screen, which means the view
            // tilts upward.
            float y2 = rel.Y * cosP - z1 * sinP;
            float z2 = rel.Y * sinP + z1 * cosP;

            cam = new Vec3(x1, y2, z2);
            // Points closer than 0.25 along the view axis, or behind it, count as invisible, which
            // keeps Project from dividing by zero or by a negative depth.
            return z2 > 0.25f;
        }

        private PointF Project(Vec3 cam, float fov, float cx, float cy)
        {
            // Perspective divide: at fov 612 a point 1 unit right at depth 10 lands 61.2 px right
            // of centre. Y is flipped because screen Y grows downward.
            float scale = fov / cam.Z;
            return new PointF(cx + cam.X * scale, cy - cam.Y * scale);
        }

        // ==================== 3D ГЕНЕРАЦИЯ ПРЯМОУГОЛЬНИКА ====================
        private void AddBox(List<Poly3D> polys, Vec3 center, Vec3 halfSize, float yaw, Color baseCol)
        {
            // Builds the eight corners of a box around center, rotates them by yaw about the
            // vertical axis and adds six shaded quads to polys. There is no back-face culling, so
            // all six faces go to the depth sort.
            Vec3[] local = new Vec3[8];
            local[0] = new Vec3(-halfSize.X, -halfSize.Y, -halfSize.Z);
            local[1] = new Vec3(halfSize.X, -halfSize.Y, -halfSize.Z);
            local[2] = new Vec3(halfSize.X, halfSize.Y, -halfSize.Z);
            local[3] = new Vec3(-halfSize.X, halfSize.Y, -halfSize.Z);
            local[4] = new Vec3(-halfSize.X, -halfSize.Y, halfSize.Z);
            local[5] = new Vec3(halfSize.X, -halfSize.Y, halfSize.Z);
            local[6] = new Vec3(halfSize.X, halfSize.Y, halfSize.Z);
            local[7] = new Vec3(-halfSize.X, halfSize.Y, halfSize.Z);

            // Same rotation as RotateY, so a local +Z axis ends up facing (sin yaw, 0, cos yaw).
            float c = (float)Math.Cos(yaw), s = (float)Math.Sin(yaw);
            Vec3[] world = new Vec3[8];
            for (int i = 0; i < 8; i++)
            {
                world[i] = new Vec3(
                    center.X + local[i].X * c + local[i].Z * s,
                    center.Y + local[i].Y,
                    center.Z - local[i].X * s + local[i].Z * c
                );
            }

            // Квадратные грани бокса
            int[][] faces = new int[][]
            {
                new int[] {0, 1, 2, 3}, new int[] {5, 4, 7, 6},
                new int[] {4, 0, 3, 7}, new int[] {1, 5, 6, 2},
                new int[] {3, 2, 6, 7}, new int[] {4, 5, 1, 0}
            };

            // Затенение граней (под углом падения света)
            float[] shades = new float[] { 0.85f, 1.0f, 0.78f, 0.92f, 1.1f, 0.6f };

            // Face order matches shades: -Z, +Z, -X, +X, top, bottom. The top factor 1.1 can
            // overflow, for example 245 × 1.1 = 269, hence the clamp to 255.
            for (int i = 0; i < 6; i++)
            {
                int r = Math.Min(255, (int)(baseCol.R * shades[i]));
                int g = Math.Min(255, (int)(baseCol.G * shades[i]));
                int b = Math.Min(255, (int)(baseCol.B * shades[i]));
                polys.Add(new Poly3D(new Vec3[] { world[faces[i][0]], world[faces[i][1]], world[faces[i][2]], world[faces[i][3]] }, Color.FromArgb(r, g, b)));
            }
        }

        private Vec3 RotateY(Vec3 v, float yaw)
        {
            // Turns a local offset into a world offset using the yaw convention AddBox uses, so
            // parts attached to the dragon turn with its body.
            float c = (float)Math.Cos(yaw), s = (float)Math.Sin(yaw);
            return new Vec3(v.X * c + v.Z * s, v.Y, -v.X * s + v.Z * c);
        }

        // ==================== ОТРИСОВКА ====================
        protected override void OnPaint(PaintEventArgs e)
        {
            // Draws sky, ground and grid, then all boxes in depth order, then particles, sword,
            // hurt flash, crosshair and HUD; each later layer covers the earlier ones.
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int w = ClientSize.Width, h = ClientSize.Height;
            float cx = w * 0.5f, cy = h * 0.5f;
            // Focal length in pixels comes from the shorter side: 1100×720 gives 612.
            float fov = Math.Min(w, h) * 0.85f;

            // Линия горизонта смещается по вертикали при взгляде вверх/вниз
            float horizonY = cy + (float)Math.Tan(playerPitch) * fov;

            // 1. НЕБО
            using (LinearGradientBrush skyBrush = new LinearGradientBrush(
                new Rectangle(0, 0, w, h),
                Color.FromArgb(18, 12, 34),
                Color.FromArgb(62, 24, 48),
                LinearGradientMode.Vertical))
            {
                g.FillRectangle(skyBrush, 0, 0, w, h);
            }

            // 2. ПОЛ
            if (horizonY < h)
            {
                // horizonY is where infinitely distant ground appears: cy + tan(pitch)·fov. At the
                // 1.25 pitch limit, tan ≈ 3.01 puts it about 1840 px below centre, so no ground is
                // painted.
                float gY = Math.Max(0, horizonY);
                using (SolidBrush groundBrush = new SolidBrush(Color.FromArgb(34, 30, 42)))
                {
                    g.FillRectangle(groundBrush, 0, gY, w, h - gY);
                }
            }

            // 3. СЕТКА ПОЛА
            using (Pen gridPen = new Pen(Color.FromArgb(65, 95, 80, 120), 1f))
            {
                // Eleven lines each way at 8-unit spacing across ±40. A line is dropped whole if
                // either end fails the near-plane test, because lines are never clipped.
                for (int gg = -40; gg <= 40; gg += 8)
                {
                    Vec3 v1, v2;
                    if (WorldToCamera(new Vec3(gg, 0, -40), out v1) && WorldToCamera(new Vec3(gg, 0, 40), out v2))
                    {
                        g.DrawLine(gridPen, Project(v1, fov, cx, cy), Project(v2, fov, cx, cy));
                    }
                }
                for (int gg = -40; gg <= 40; gg += 8)
                {
                    Vec3 v1, v2;
                    if (WorldToCamera(new Vec3(-40, 0, gg), out v1) && WorldToCamera(new Vec3(40, 0, gg), out v2))
                    {
                        g.DrawLine(gridPen, Project(v1, fov, cx, cy), Project(v2, fov, cx, cy));
                    }
                }
            }

            // 4. ГЕНЕРАЦИЯ 3D-ПОЛИГОНОВ ВСЕЙ СЦЕНЫ
            List<Poly3D> polys = new List<Poly3D>();

            // Колонны арены
            foreach (Vec3 p in pillars)
            {
                // Each pillar is 9 units tall, shifted up by its half height so it stands on the
                // floor.
                AddBox(polys, p + new Vec3(0, 4.5f, 0), new Vec3(1.1f, 4.5f, 1.1f), 0, Color.FromArgb(75, 68, 92));
            }

            // Выбор цвета дракона (красный или розовый)
            bool hugMode = (state == BossState.HugChase || state == BossState.Hugging || state == BossState.OffendedFlyAway);
            // All three hug-related states switch the dragon to its pink colour set.
            Color dCol = hugMode ? Color.FromArgb(245, 110, 175) : Color.FromArgb(165, 32, 46);
            Color dAccent = hugMode ? Color.FromArgb(255, 185, 215) : Color.FromArgb(225, 150, 75);
            Color eyeCol = hugMode ? Color.DeepPink : Color.Yellow;

            // --- КУБ ДРАКОНА ---
            AddBox(polys, dragonPos + new Vec3(0, 2f, 0), new Vec3(1.5f, 1.2f, 2.5f), dragonYaw, dCol);
            AddBox(polys, dragonPos + new Vec3(0, 1.5f, 0), new Vec3(1.2f, 0.6f, 2.2f), dragonYaw, dAccent);

            // ГОЛОВА УВЕЛИЧЕНА И НАХОДИТСЯ НА УРОВНЕ ГЛАЗ ИГРОКА!
            Vec3 headCenterOffset = RotateY(new Vec3(0f, 3.3f, 2.6f), dragonYaw);
            // The head centre sits 3.3 high and 2.6 forward; eyes and horns below use offsets
            // relative to the same dragon origin.
            AddBox(polys, dragonPos + headCenterOffset, new Vec3(0.95f, 0.85f, 1.25f), dragonYaw, dCol);

            Vec3 e1 = RotateY(new Vec3(-0.65f, 3.55f, 3.4f), dragonYaw);
            Vec3 e2 = RotateY(new Vec3(0.65f, 3.55f, 3.4f), dragonYaw);
            AddBox(polys, dragonPos + e1, new Vec3(0.22f, 0.22f, 0.22f), dragonYaw, eyeCol);
            AddBox(polys, dragonPos + e2, new Vec3(0.22f, 0.22f, 0.22f), dragonYaw, eyeCol);

            // Рожки
            Vec3 h1 = RotateY(new Vec3(-0.6f, 4.4f, 2.1f), dragonYaw);
            Vec3 h2 = RotateY(new Vec3(0.6f, 4.4f, 2.1f), dragonYaw);
            AddBox(polys, dragonPos + h1, new Vec3(0.18f, 0.65f, 0.18f), dragonYaw, Color.Ivory);
            AddBox(polys, dragonPos + h2, new Vec3(0.18f, 0.65f, 0.18f), dragonYaw, Color.Ivory);

            // Хвост (4 сегмента)
            for (int i = 1; i <= 4; i++)
            {
                // Each segment lies further back (-2.4 − 1.1·i), lower and smaller (0.7 down to
                // 0.25 half size), and sways sideways by ±0.5 with a phase shift per segment.
                float wave = (float)Math.Sin(wingPhase * 0.7f + i) * 0.5f;
                Vec3 tailOff = RotateY(new Vec3(wave, 1.7f - i * 0.15f, -2.4f - i * 1.1f), dragonYaw);
                float sizeScale = 0.85f - i * 0.15f;
                AddBox(polys, dragonPos + tailOff, new Vec3(sizeScale, sizeScale, 0.65f), dragonYaw, dCol);
            }

            // КРЫЛЬЯ
            float wingFlap = (float)Math.Sin(wingPhase) * 1.2f;
            // Both wings move up and down by ±1.2 together with wingPhase.
            Vec3 wingL = RotateY(new Vec3(-3.4f, 2.9f + wingFlap, 0.2f), dragonYaw);
            Vec3 wingR = RotateY(new Vec3(3.4f, 2.9f + wingFlap, 0.2f), dragonYaw);
            AddBox(polys, dragonPos + wingL, new Vec3(2.2f, 0.15f, 1.4f), dragonYaw, dCol);
            AddBox(polys, dragonPos + wingR, new Vec3(2.2f, 0.15f, 1.4f), dragonYaw, dCol);

            // ЛАПЫ (шире в режиме обнимашек)
            float legSpreadZ = hugMode ? 2.6f : 1.5f;
            float legSpreadX = hugMode ? 1.85f : 1.25f;
            // Front legs are spread wider and further forward in hug mode.
            Vec3 legFL = RotateY(new Vec3(-legSpreadX, 1.7f, legSpreadZ), dragonYaw);
            Vec3 legFR = RotateY(new Vec3(legSpreadX, 1.7f, legSpreadZ), dragonYaw);
            AddBox(polys, dragonPos + legFL, new Vec3(0.45f, 0.45f, 1.3f), dragonYaw, dCol);
            AddBox(polys, dragonPos + legFR, new Vec3(0.45f, 0.45f, 1.3f), dragonYaw, dCol);

            // 5. ОТБОР ВИДИМЫХ ПОЛИГОНОВ (для сортировки)
            List<Poly3D> finalPolys = new List<Poly3D>();

            // Сортируем и выводим
            foreach (Poly3D poly in polys)
            {
                Poly3D p = poly;
                float depthSum = 0;
                bool visible = true;
                // A quad is kept only if all four corners pass the near plane, so partly-behind
                // faces vanish instead of being clipped.
                for (int j = 0; j < p.V.Length; j++)
                {
                    Vec3 camV;
                    if (!WorldToCamera(p.V[j], out camV))
                    {
                        visible = false;
                        break;
                    }
                    depthSum += camV.Z;
                }
                if (visible)
                {
                    // Average camera-space depth of the corners; the sort then draws larger
                    // values, which are further away, first.
                    p.Depth = depthSum / p.V.Length;
                    finalPolys.Add(p);
                }
            }

            // Дальние полигоны рисуются первыми (художественный алгоритм)
            finalPolys.Sort(delegate (Poly3D a, Poly3D b) { return b.Depth.CompareTo(a.Depth); });

            // Corners are projected again here because the visibility loop kept only their depth.
            foreach (Poly3D p in finalPolys)
            {
                PointF[] pointsArray = new PointF[p.V.Length];
                for (int i = 0; i < p.V.Length; i++)
                {
                    Vec3 c;
                    WorldToCamera(p.V[i], out c);
                    pointsArray[i] = Project(c, fov, cx, cy);
                }

                using (SolidBrush b = new SolidBrush(p.Col))
                using (Pen outline = new Pen(Color.FromArgb(40, 0, 0, 0), 1f))
                {
                    g.FillPolygon(b, pointsArray);
                    g.DrawPolygon(outline, pointsArray);
                }
            }

            // Частицы огня поверх всего
            foreach (Particle p in particles)
            {
                Vec3 cPart;
                if (WorldToCamera(p.Pos, out cPart))
                {
                    PointF pt = Project(cPart, fov, cx, cy);
                    // Screen size scales with fov / depth, with at least 2 px, and is used as the
                    // ellipse's full width and height.
                    float rad = Math.Max(2f, p.Size * fov / cPart.Z);
                    using (SolidBrush pb = new SolidBrush(p.Col))
                    {
                        g.FillEllipse(pb, pt.X - rad * 0.5f, pt.Y - rad * 0.5f, rad, rad);
                    }
                }
            }

            // 6. МЕЧ (от первого лица)
            DrawFirstPersonSword(g, w, h);

            // Красная полупрозрачная вспышка при ударе
            if (hurtFlash > 0)
            {
                // Alpha reaches at most 120 when hurtFlash is 1 and fades linearly with it.
                int alpha = Math.Min(120, (int)(hurtFlash * 120));
                using (SolidBrush redScreen = new SolidBrush(Color.FromArgb(alpha, 220, 20, 20)))
                {
                    g.FillRectangle(redScreen, 0, 0, w, h);
                }
            }

            // Прицел по центру
            g.DrawLine(Pens.White, cx - 8, cy, cx + 8, cy);
            // Marks the screen centre, which is where forward points in WorldToCamera, while
            // TryAttack accepts about ±69.5° around it.
            g.DrawLine(Pens.White, cx, cy - 8, cx, cy + 8);

            // 7. ИНТЕРФЕЙС (HUD)
            DrawHUD(g, w, h);
        }

        private void DrawFirstPersonSword(Graphics g, int w, int h)
        {
            // The sword is hidden during the hug, leaving the view to the dragon and the veil.
            if (state == BossState.Hugging) return;

            // The blade rests at −0.35 rad. sin(swing·π) peaks at swing 0.5, so the blade sweeps
            // out and back once as swordSwing drops from 1 to 0.
            float angle = -0.35f + (float)Math.Sin(swordSwing * Math.PI) * 1.45f;
            // Half-rate bob phase: the sword sways ±12 px sideways and dips up to 12 px.
            float bobX = (float)Math.Cos(walkBob * 0.5f) * 12f;
            float bobY = Math.Abs((float)Math.Sin(walkBob * 0.5f)) * 12f;

            GraphicsState st = g.Save();
            // The pivot rests at 78% across and 85% down, and slides up to 140 px left and 40 px
            // up at the start of a swing.
            g.TranslateTransform(w * 0.78f + bobX - swordSwing * 140f, h * 0.85f + bobY - swordSwing * 40f);
            // RotateTransform takes degrees; 57.3 is the rounded factor from radians.
            g.RotateTransform(angle * 57.3f);

            // Клинок
            PointF[] blade = { new PointF(-12f, 0), new PointF(12f, 0), new PointF(7f, -230f), new PointF(0, -260f), new PointF(-7f, -230f) };
            using (LinearGradientBrush bg = new LinearGradientBrush(new Rectangle(-15, -260, 30, 260), Color.White, Color.LightSteelBlue, LinearGradientMode.Horizontal))
            {
                g.FillPolygon(bg, blade);
                g.DrawPolygon(Pens.DimGray, blade);
            }

            // Гарда и рукоять
            g.FillRectangle(Brushes.Goldenrod, -36, -6, 72, 14);
            g.FillRectangle(Brushes.SaddleBrown, -9, 8, 18, 55);

            // Restores the saved transform so the hurt flash, crosshair and HUD are drawn in plain
            // screen coordinates.
            g.Restore(st);
        }

        /// <summary>
        /// Draws bars and text in screen space. Only one centre message shows, in this order of
        /// priority: hug, fly-away, victory, then any active shout.
        /// </summary>
        private void DrawHUD(Graphics g, int w, int h)
        {
            using (Font hudFont = new Font("Segoe UI", 11, FontStyle.Bold))
            using (Font bigFont = new Font("Segoe UI", 22, FontStyle.Bold))
            using (Font shoutFont = new Font("Segoe UI", 16, FontStyle.Bold))
            {
                // ПОЛОСА HP ДРАКОНИЦЫ
                float bW = w * 0.52f, bX = (w - bW) * 0.5f;
                g.FillRectangle(Brushes.Black, bX - 2, 18, bW + 4, 24);
                // The bar width scales with remaining HP; at 1100 px the bar is 572 px wide and
                // starts at x 264.
                float dPct = Math.Max(0, dragonHp / maxDragonHp);
                Brush dbrush = (state == BossState.HugChase || state == BossState.Hugging) ? Brushes.HotPink : Brushes.Crimson;
                g.FillRectangle(dbrush, bX, 20, bW * dPct, 20);
                g.DrawString(string.Format("ДРАКОНИЦА: {0:0}/{1:0}", dragonHp, maxDragonHp), hudFont, Brushes.White, bX + 8, 20);

                // ПОЛОСА HP ИГРОКА
                g.FillRectangle(Brushes.Black, 20, h - 66, 284, 24);
                // While hugged the bar and text are forced to a fixed sliver and message instead
                // of the actual HP value.
                float pPct = (state == BossState.Hugging) ? 0.01f : Math.Max(0, playerHp / maxPlayerHp);
                Brush pbrush = (state == BossState.Hugging) ? Brushes.DeepPink : Brushes.LimeGreen;
                g.FillRectangle(pbrush, 22, h - 64, 280 * pPct, 20);

                string pHpText = (state == BossState.Hugging) ? "HP: 0.00000000001" : string.Format("HP: {0:0.0}/{1:0}", playerHp, maxPlayerHp);
                g.DrawString(pHpText, hudFont, Brushes.White, 28, h - 64);

                // ПОЛОСА ВЫНОСЛИВОСТИ
                g.FillRectangle(Brushes.Black, 20, h - 36, 284, 16);
                // Stamina is out of 100, so 280 × stamina / 100 fills the full 280 px at maximum.
                g.FillRectangle(Brushes.DeepSkyBlue, 22, h - 34, 280 * (stamina / 100f), 12);

                // Клавиатура/мышь инфо
                g.DrawString("WASD - ходьба | Мышь - обзор | ЛКМ - удар | Shift - рывок | Space - прыжок | R - рестарт", hudFont, Brushes.LightGray, 20, 52);
                // Shown after Escape or loss of focus until a click recaptures the mouse.
                if (!mouseCaptured)
                {
                    g.DrawString("Кликните по окну мышью, чтобы захватить обзор", hudFont, Brushes.Yellow, 20, 76);
                }

                // ТЕКСТ ПРЕСЛЕДОВАНИЯ
                if (state == BossState.HugChase)
                {
                    // Shows the remaining chase time with one decimal, centred by measuring the
                    // text first.
                    string chaseTxt = string.Format("БЕГИ НА SHIFT ОТ ОБНИМАШЕК! ОСТАЛОСЬ: {0:0.0} СЕК!", hugChaseTimer);
                    SizeF cSize = g.MeasureString(chaseTxt, shoutFont);
                    g.DrawString(chaseTxt, shoutFont, Brushes.HotPink, (w - cSize.Width) * 0.5f, 105);
                }

                // ТЕКСТ ОБНИМАШЕК ПО ЦЕНТРУ
                if (state == BossState.Hugging)
                {
                    // Полупрозрачный слой-вуаль поверх всего экрана
                    using (SolidBrush hugVeil = new SolidBrush(Color.FromArgb(140, 40, 0, 30)))
                    {
                        // Dark translucent veil over the whole frame, drawn before the centred
                        // text so the text stays readable.
                        g.FillRectangle(hugVeil, 0, 0, w, h);
                    }

                    string hText = "завтра она сказала тебе на чай прийти лошара!";
                    string sText = "Осталось здоровья: 0.00000000001 HP  |  Нажми R для рестарта";

                    SizeF hMeas = g.MeasureString(hText, bigFont);
                    SizeF sMeas = g.MeasureString(sText, hudFont);

                    g.DrawString(hText, bigFont, Brushes.LightPink, (w - hMeas.Width) * 0.5f, h * 0.44f);
                    g.DrawString(sText, hudFont, Brushes.White, (w - sMeas.Width) * 0.5f, h * 0.54f);
                }
                else if (state == BossState.OffendedFlyAway)
                {
                    string uText = "ТЫ УБЕЖАЛ ОТ ОБНИМАШЕК! ОНА ОБИДЕЛАСЬ И УЛЕТЕЛА: «НУ И ИДИ ТЫ!»";
                    string sText = "Победа побегом! Нажми R чтобы сыграть снова";

                    SizeF uMeas = g.MeasureString(uText, shoutFont);
                    SizeF sMeas = g.MeasureString(sText, hudFont);

                    g.DrawString(uText, shoutFont, Brushes.Gold, (w - uMeas.Width) * 0.5f, h * 0.42f);
                    g.DrawString(sText, hudFont, Brushes.White, (w - sMeas.Width) * 0.5f, h * 0.50f);
                }
                else if (victory)
                {
                    string vText = "ПОБЕДА! ДРАКОНИЦА ПОВЕРЖЕНА!";
                    string sText = "Нажми R чтобы сыграть снова";

                    SizeF vMeas = g.MeasureString(vText, bigFont);
                    SizeF sMeas = g.MeasureString(sText, hudFont);

                    g.DrawString(vText, bigFont, Brushes.Gold, (w - vMeas.Width) * 0.5f, h * 0.42f);
                    g.DrawString(sText, hudFont, Brushes.White, (w - sMeas.Width) * 0.5f, h * 0.50f);
                }
                else if (shoutTimer > 0 && !string.IsNullOrEmpty(bossShout))
                {
                    SizeF shMeas = g.MeasureString(bossShout, shoutFont);
                    g.DrawString(bossShout, shoutFont, Brushes.Gold, (w - shMeas.Width) * 0.5f, h * 0.18f);
                }
            }
        }

        /// <summary>
        /// WinForms requires a single-threaded apartment on the UI thread; Run blocks until the
        /// form closes.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new GameForm());
        }
    }
}
