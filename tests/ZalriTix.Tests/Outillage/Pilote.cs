namespace ZalriTix.Tests;

/// <summary>Répond aux fenêtres modales que le code ouvre pendant un test : une minuterie du
/// fil du test cherche la fenêtre ouverte et appuie sur le bouton demandé.</summary>
public sealed class Pilote : IDisposable
{
    private readonly System.Windows.Forms.Timer _minuterie = new System.Windows.Forms.Timer { Interval = 50 };
    private readonly Queue<Func<Form, bool>> _reponses = new Queue<Func<Form, bool>>();

    /// <summary>Textes des fenêtres vues (titre puis contenu des libellés).</summary>
    public List<string> Vus { get; } = new List<string>();

    public Pilote()
    {
        _minuterie.Tick += (_, _) => Agit();
        _minuterie.Start();
    }

    /// <summary>Appuie sur le bouton de ce texte dans la prochaine fenêtre modale.</summary>
    public Pilote Bouton(string texte) => Fait(f => Clique(f, texte));

    /// <summary>Agit sur la prochaine fenêtre modale ; l'action dit si elle a pu agir.</summary>
    public Pilote Fait(Func<Form, bool> action)
    {
        _reponses.Enqueue(action);
        return this;
    }

    public string Tout => string.Join("\n", Vus);

    private void Agit()
    {
        if (_reponses.Count == 0) return;
        var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal && x.Visible);
        if (f == null) return;
        string texte = f.Text + " | " + string.Join(" ", Controles(f).OfType<Label>().Select(l => l.Text));
        if (!_reponses.Peek()(f)) return;
        _reponses.Dequeue();
        Vus.Add(texte);
    }

    public static IEnumerable<Control> Controles(Control c)
    {
        foreach (Control e in c.Controls)
        {
            yield return e;
            foreach (Control d in Controles(e)) yield return d;
        }
    }

    public static bool Clique(Form f, string texte)
    {
        var b = Controles(f).OfType<Button>().FirstOrDefault(x => x.Text == texte);
        b?.PerformClick();
        return b != null;
    }

    public void Dispose() => _minuterie.Dispose();
}
