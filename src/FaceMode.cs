/*
 * The face modes offered by the Expression window and stored in Settings.
 */
namespace CharacterManager;


internal enum FaceMode
{
    Off = 0,
    Manual = 1,
    Ksp = 2,
}
