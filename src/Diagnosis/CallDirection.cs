/*
 * Direction of a call: incoming, outgoing, or Unknown when it cannot be told.
 */
namespace HikariDenwaProbe.Diagnosis;

public enum CallDirection
{
    Incoming,
    Outgoing,
    Unknown,
}
