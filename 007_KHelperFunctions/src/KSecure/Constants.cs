namespace KSecure
{
    /// <summary>
    /// Keys and types shared by the clients and the servers of the product.
    /// </summary>
    public static class Constants
    {
        // key of the IOS exchange: parameters and replies between the clients and the services
        public const string IOSEXCHANGE = "Qf7#IOSExchange!2x9Lk$Vb3";
        // key of the passwords kept by AD sign-in
        public const string ADPASSKEY = "Qf7#ADPass!Key$81mZ";
        // key of the password-manager keys
        public const string PMKEYKEY = "Qf7#PMKeyKey!4cT$w0";
        // key of the password-manager key kept in the appliance configuration
        public const string PMAPPLIANCEKEY = "Qf7#PMAppliance!k2$Hs";

        // the reply types of SymmIOS.Decrypt with a type
        public const uint IOSEXCHANGE_XOR = 1;
        public const uint ENCRYPTION_TYPE = 2;

        // pass phrase, salt, hash, init vector (16 characters) of Symm
        public const string PASS = "Qf7#SymmPass!9dR$e2";
        public const string SALT = "Qf7#SymmSalt!61vQ";
        public const string ALGO = "SHA1";
        public const string OTHER = "@1B2c3D4e5F6g7H8";
    }
}
