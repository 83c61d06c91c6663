/*
 * Five states numbered 0 to 4; Active is zero and the default.
 */
namespace MeldeRen.App;

public enum RowTone
{
    Active,
    Paused,
    Waiting,
    Done,
    Error
}
