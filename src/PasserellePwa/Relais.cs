using System.Net.WebSockets;
using System.Text;

namespace PasserellePwa
{
    /// <summary>Les messages texte du WebSocket d'un téléphone.</summary>
    public static class Relais
    {
        /// <summary>Un message texte entier ; null si la connexion se ferme ou est coupée, si le
        /// message n'est pas du texte ou s'il dépasse max octets.</summary>
        public static async Task<string> LitTexteAsync(WebSocket ws, int max)
        {
            var tampon = new byte[Math.Min(max, 65536)];
            var recu = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult r = await ws.ReceiveAsync(new ArraySegment<byte>(tampon), CancellationToken.None);
                    if (r.MessageType != WebSocketMessageType.Text || recu.Length + r.Count > max)
                        return null;
                    recu.Write(tampon, 0, r.Count);
                    if (r.EndOfMessage)
                        return Encoding.UTF8.GetString(recu.GetBuffer(), 0, (int)recu.Length);
                }
            }
            catch (Exception)
            {
                return null;                    // coupée (Abort d'une nouvelle connexion, réseau)
            }
        }

        /// <summary>Un message texte ; sur une connexion coupée, rien (la lecture suivante finit la session).</summary>
        public static async Task EnvoieAsync(WebSocket ws, string texte)
        {
            try
            {
                await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(texte)), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception)
            {
            }
        }
    }
}
