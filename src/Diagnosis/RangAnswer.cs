/*
 * Answer to whether a phone rang, including no answer yet and untestable.
 */
namespace HikariDenwaProbe.Diagnosis;

public enum RangAnswer
{
    Unanswered,
    Rang,
    DidNotRing,
    CannotTest,
}
