namespace Evrizo.Ade;

/// <summary>What a file link in an agent reply is used for.</summary>
public enum ReplyFileAction
{
    Open,
    Run,
    Reveal,
}
