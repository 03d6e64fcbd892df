namespace ZalriNor.App
{
    /// <summary>
    /// Stand-in for the product's protected-asset materializer (assigned to Artifacts.Materialize).
    /// The original decrypts assets; this build passes every path through unchanged and decodes nothing.
    /// </summary>
    internal static class AssetMaterializer
    {
        public static string Materialize(string path) => path;
    }
}
