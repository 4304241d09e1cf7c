namespace JalriNia.Crypt { public static class AESCryptTool { static void Main() { } } }
