// Replacement for NebulaAPI, the multiplayer mod's API. Nothing here starts a multiplayer session:
// only a test's own call sets one active.
namespace NebulaAPI
{
    public static class NebulaModAPI
    {
        public static bool IsMultiplayerActive { get; set; }
    }
}
