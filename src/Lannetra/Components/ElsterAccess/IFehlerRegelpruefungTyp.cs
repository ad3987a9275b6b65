namespace Lannetra.Components.ElsterAccess
{
    /// <summary>
    /// One rule-check error (FehlerRegelpruefung) of ERiC's answer.
    /// </summary>
    public interface IFehlerRegelpruefungTyp
    {
        string FachlicheFehlerId { get; }

        string Text { get; }
    }
}
