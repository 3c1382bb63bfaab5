using System;
using System.Drawing;
using System.Windows.Forms;

namespace DragonBossFight3D
{
    /// <summary>
    /// Implicit values run 0 to 9; reordering changes any cast values.
    /// </summary>
    public enum BossState
    {
        Stalk,
        FireBreath,
        FlyUp,
        AirAttack,
        Dive,
        GrabDash,
        Grabbed,
        HugChase,
        Hugging,
        OffendedFlyAway
    }

    /// <summary>
    /// A point or direction in world space: X and Z span the floor, Y points up.
    /// </summary>
    public struct Vec3
    {
        public float X, Y, Z;

        public Vec3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vec3 operator +(Vec3 a, Vec3 b)
        {
            return new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static Vec3 operator -(Vec3 a, Vec3 b)
        {
            return new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public static Vec3 operator *(Vec3 a, float k)
        {
            return new Vec3(a.X * k, a.Y * k, a.Z * k);
        }

        public float Length()
        {
            return (float)Math.Sqrt(X * X + Y * Y + Z * Z);
        }

        // Длина в плоскости пола (без высоты)
        public float LengthXZ()
        {
            return (float)Math.Sqrt(X * X + Z * Z);
        }

        // The zero vector has no direction and stays zero.
        public Vec3 Normalize()
        {
            float len = Length();
            return len > 0f ? this * (1f / len) : this;
        }
    }

    public class Particle
    {
        public Vec3 Pos;
        public Vec3 Vel;
        public Color Col;
        public float Life;
        public float MaxLife;
        public float Size;
    }

    /// <summary>
    /// One flat face of the scene: its corners in world space, its fill colour, and its mean
    /// camera depth, set when the frame is sorted.
    /// </summary>
    public struct Poly3D
    {
        public Vec3[] V;
        public Color Col;
        public float Depth;

        public Poly3D(Vec3[] v, Color col)
        {
            V = v;
            Col = col;
            Depth = 0f;
        }
    }
}
