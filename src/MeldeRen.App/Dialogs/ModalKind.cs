/*
 * Declares six named kinds; None is zero, so default(ModalKind) is None.
 */
namespace MeldeRen.App.Dialogs;

public enum ModalKind
{
    None,
    Success,
    Warning,
    Error,
    Info,
    Question
}
