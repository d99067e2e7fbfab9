using System.Net;
using System.Net.WebSockets;
using PasserellePwa;

// La passerelle des téléphones, sur le PC serveur : chaque téléphone appairé s'y connecte par un
// WebSocket, servi par une SessionAppareil. Réglages (appsettings.json, ou --Port=... sur la ligne
// de commande) : Port d'écoute, ServeurLocal (le service de licence de ce PC), Journal (fichier).
var constructeur = WebApplication.CreateBuilder(args);
constructeur.Logging.ClearProviders();
int port = int.TryParse(constructeur.Configuration["Port"], out int p) ? p : 8085;
ServeurLocal.Adresse = constructeur.Configuration["ServeurLocal"] ?? ServeurLocal.Adresse;
Journal.Fichier = constructeur.Configuration["Journal"] ?? "";
constructeur.WebHost.ConfigureKestrel(k => k.ListenAnyIP(port));
var passerelle = constructeur.Build();
passerelle.UseWebSockets();
passerelle.Run(async contexte =>
{
    if (!contexte.WebSockets.IsWebSocketRequest)
    {
        contexte.Response.StatusCode = 400;
        return;
    }
    using WebSocket ws = await contexte.WebSockets.AcceptWebSocketAsync();
    // La session rendue libère sa connexion à la base, donc sa licence flottante.
    using (var session = new SessionAppareil(ws, Lieu(contexte)))
        await session.DerouleAsync();
    try
    {
        if (ws.State == WebSocketState.Open)
            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
    }
    catch (Exception)
    {
    }
});
Journal.Ecrit("Passerelle à l'écoute sur le port " + port + ".");
passerelle.Run();

static partial class Program
{
    /// <summary>BUREAU quand le téléphone arrive du réseau local ; derrière un frontal sur ce PC,
    /// c'est l'adresse qu'il a ajoutée (la dernière de X-Forwarded-For) qui compte. Depuis
    /// Internet, un iPhone peut être au bureau derrière le relais privé d'Apple : APPLE.</summary>
    static string Lieu(HttpContext contexte)
    {
        IPAddress ip = contexte.Connection.RemoteIpAddress;
        string transmis = contexte.Request.Headers["X-Forwarded-For"].ToString().Split(',').Last().Trim();
        if (ip != null && IPAddress.IsLoopback(ip) && IPAddress.TryParse(transmis, out IPAddress avant))
            ip = avant;
        if (ip == null)
            return "";
        if (ip.IsIPv4MappedToIPv6)
            ip = ip.MapToIPv4();
        byte[] o = ip.GetAddressBytes();
        bool local = IPAddress.IsLoopback(ip) || ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6UniqueLocal
                     || (o.Length == 4 && (o[0] == 10 || (o[0] == 172 && o[1] >= 16 && o[1] < 32) || (o[0] == 192 && o[1] == 168) || (o[0] == 169 && o[1] == 254)));
        if (local)
            return "BUREAU";
        string agent = contexte.Request.Headers.UserAgent.ToString();
        return agent.Contains("iPhone") || agent.Contains("iPad") ? "APPLE" : "INTERNET";
    }
}
