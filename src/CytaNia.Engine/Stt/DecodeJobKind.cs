/*
 * Declares three kinds of decode job; Final, listed first, is the default value.
 */
namespace CytaNia.Engine.Stt;

public enum DecodeJobKind
{
    Final,
    Checkpoint,
    Preview
}
