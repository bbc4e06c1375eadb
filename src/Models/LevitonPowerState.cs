/*
 * A device's power state; OFF is the default value.
 */
namespace LevitonDecoraDriver.Models
{
    public enum LevitonPowerState
    {
        OFF,
        ON
    }
}
