namespace nfsecomum
{
    /// <summary>
    /// Log dos plug-ins: cada linha vai para nfse.log na pasta corrente, com data e hora.
    /// </summary>
    public static class Log
    {
        private static readonly object trava = new object();

        public static void WriteLine(string linha)
        {
            lock (trava)
            {
                System.IO.File.AppendAllText("nfse.log", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + linha + System.Environment.NewLine);
            }
        }
    }
}
