/*
 * Writes each message with a timestamp to the console and, when Fichier is set, appends it to that
 * file under the program's folder. The lock keeps lines from concurrent threads whole, and I/O or
 * access errors on the file are ignored, so a locked or read-only log does not stop the caller.
 */
namespace PasserellePwa
{
    /// <summary>Le journal de la passerelle : la console, et le fichier des réglages s'il est donné.</summary>
    public static class Journal
    {
        public static string Fichier = "";
        private static readonly object Verrou = new object();

        public static void Ecrit(string texte)
        {
            string ligne = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + texte;
            lock (Verrou)
            {
                Console.WriteLine(ligne);
                if (Fichier == "")
                    return;
                try
                {
                    File.AppendAllText(Path.Combine(AppContext.BaseDirectory, Fichier), ligne + Environment.NewLine);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
