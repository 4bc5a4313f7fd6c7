namespace Drametra
{
    // The public half of the update key. It may be published; it is what every
    // copy of the launcher trusts.
    internal static class UpdateKey
    {
        /// <summary>
        /// Base64 big-endian modulus. VerifySignature refuses it unless it imports as at least 3072
        /// bits.
        /// </summary>
        public const string Modulus =
            "xB0x/dzibesuxCcOxgFL5T3wYWYovGd9lWjZOQ1IGdqwxPjDPGdljhIF2QED8RkS0quHxMTQ" +
            "iGz1/D0DFrggrRn+KcaK2K+B54+bzRT1XU61QS4G/NoJP52EtPBUmd91J8B4KrORbMAIGXwJ" +
            "OiA9MA/j9f97dPyGBZ41vTkTU6vs7Vp1xneDQMEnSM7HBKzExHPhlC8q6lSdqpw6hSpU+37p" +
            "IeWswJTGcD/n9ON2wAQ69s6Hy7n6r2XrzuDldrq2e9TP5NmEnBsOJ5KfXThaD0yDUzDwGWlP" +
            "W96aLAvjw2RT9E490rfOd78mUGylki009CNhy5P2acQl7qw2CjXsocMNZ9PYMiau1Hn9Jdy" +
            "U7E5x55fBr46KfHl69vQs/GnrpFlxi" + "9tsnwR/EPxG8/0YMmhZSsQqueT21" +
            "M9utd8VyL7TlhIb8ne+dhAvDjU75h5Di6nKjMMzo9JlcdrXKZ/fWn/Yq+Zk/y5P2Ulq9FbfG" +
            "cGxEnTyEa/KKK3W5dH4zx2Z";

        /// <summary>
        /// Base64 of the public exponent bytes, imported as is alongside the modulus.
        /// </summary>
        public const string Exponent = "AQAB";
    }
}
