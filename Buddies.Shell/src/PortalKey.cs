/*
 * Exposes the key material only as fixed strings, and nothing here computes or checks them, so
 * callers must decode the modulus and exponent themselves before building an RSA key.
 */
namespace Buddies.Shell
{
    /// <summary>
    /// An RSA public key — its modulus and exponent in base64 — and its fingerprint.
    /// </summary>
    public static class PortalKey
    {
        public static readonly bool IsPlaceholder;

        public const string Fingerprint = "32288c10f98a9b51";

        /// <summary>
        /// C# joins these literals into one constant string, so the pieces must stay in order with
        /// nothing inserted between them, or the decoded modulus changes.
        /// </summary>
        public const string Modulus =
            "rtgDi5ZB2Z2zISRb5mCkl1SEGe4jjQ5A4bDB5ghdKTm/njqDawM8J0RC4TxQr" +
            "afTqovXgQ+jpY3nAjp0WFSNE+wUEeomK9HGzQg0hMvedL1zlPT2b90WXbwfA" +
            "rfgUd7oJqjBH9bbFhG3j9NoRvVhV7El7XaIeeNvdcAygVzOHxWREGJbNU2eM" +
            "gqFnT74w8HhuXfRSWXBC9y3XS48wkhQpYbgHBy7qnfgr5K1EBJ0iUyuwdA6+" +
            "qGEMj5d3KowMRPGndiaPIgG7cX7CLVzisGXFvxo+GcPZu3WrbMSssR8ZncK7" +
            "/hvqs0WirTbP8H6BayMTYZRbbjnHDUrk/4AWWlAfzQIYdZVSyubaVQdjqinU" +
            "IT3MCCp9KAGm+e2c4mCUadwtYqHe1Onq7BcH8LQrydPiZlRteYDBxojXjCs1" +
            "WJfezaqPU5edj+RtOsnxosRvZsE4jPR3WGCNthiAE9VoIF3ysTwi0eW7XFGF" +
            "2Ljebc+kDYxytCc5y4z69JanjRkZe41";

        public const string Exponent = "AQAB";
    }
}
