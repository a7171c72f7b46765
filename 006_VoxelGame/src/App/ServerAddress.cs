using System.Globalization;

namespace VoxelGame.App
{
    /// <summary>
    /// Reads an address the player typed: a host name or IP address, optionally
    /// followed by ':' and a port.
    /// </summary>
    public static class ServerAddress
    {
        /// <summary>
        /// Splits <paramref name="text"/> into host and port. If no port
        /// is given <paramref name="defaultPort"/> is used. Returns false
        /// (with the text key of an <paramref name="error"/>) for
        /// empty, malformed or out-of-range input.
        /// </summary>
        public static bool TryParse(string text, int defaultPort,
            out string host, out int port, out string error)
        {
            // The outs are set first, so every false return leaves host null and port 0.
            host = null;
            port = 0;

            string trimmed = text?.Trim() ?? string.Empty;

            if (trimmed.Length == 0)
            {
                error = "address.empty";
                return false;
            }

            // "host" gives one part and "host:port" gives two. Any text with more than one ':' is
            // refused as "address.form".
            string[] parts = trimmed.Split(':');

            if (parts.Length > 2)
            {
                error = "address.form";
                return false;
            }

            string hostPart = parts[0].Trim();

            if (hostPart.Length == 0 || hostPart.IndexOf(' ') >= 0)
            {
                error = "address.host";
                return false;
            }

            int parsedPort = defaultPort;

            // NumberStyles.None accepts digits only: no sign, spaces or separators, so "+80", "-1"
            // and an empty port after ':' all fail. The port must be 1–65535; for example,
            // "localhost:25565" gives port 25565, and "localhost" gives defaultPort.
            if (parts.Length == 2 && (!int.TryParse(parts[1].Trim(),
                NumberStyles.None, CultureInfo.InvariantCulture,
                out parsedPort) || parsedPort < 1 || parsedPort > 65535))
            {
                error = "address.port";
                return false;
            }

            host = hostPart;
            port = parsedPort;
            error = null;
            return true;
        }
    }
}
