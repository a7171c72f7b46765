/*
 * Passes one launch request and one main-menu message across scenes in static fields. Setting
 * either overwrites any earlier value, and each Take returns the stored value and clears it, so a
 * second Take gets null.
 */
namespace VoxelGame.App
{
    public static class GameLaunch
    {
        private static GameLaunchRequest s_pendingRequest;
        private static string s_menuMessage;

        public static void Request(GameLaunchRequest request)
        {
            s_pendingRequest = request;
        }

        public static GameLaunchRequest TakeRequest()
        {
            GameLaunchRequest request = s_pendingRequest;
            s_pendingRequest = null;
            return request;
        }

        public static void SetMenuMessage(string message)
        {
            s_menuMessage = message;
        }

        public static string TakeMenuMessage()
        {
            string message = s_menuMessage;
            s_menuMessage = null;
            return message;
        }
    }
}
