/*
 * Five named looks: Breathe, Eyes, FalseWindow, Corner and FleshNoise.
 */
namespace Based.Runtime;

public enum CursedLook
{
    Breathe,
    Eyes,
    FalseWindow,
    Corner,
    FleshNoise,
}
