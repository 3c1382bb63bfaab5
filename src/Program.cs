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
}
