/*
 * Value-compared record of three strings.
 */
namespace QUAVARIO;

public sealed record MedicationName(string Name, string Entity, string Atc)
{
    /// <summary>
    /// Shows only Name, not Entity or Atc.
    /// </summary>
    public override string ToString()
    {
        return Name;
    }
}
