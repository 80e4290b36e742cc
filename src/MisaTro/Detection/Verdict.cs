/*
 * Fixed codes for a file check's outcome: clean, malicious or suspicious.
 */
namespace MisaTro.Detection;

public enum Verdict
{
    Clean = 0,
    Malicious = 1,
    Suspicious = 2,
}
