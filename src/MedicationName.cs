
namespace QUAVARIO;

/// <summary>
/// Equality compares all three properties, so same-named entries with different codes are unequal.
/// </summary>
public sealed record MedicationName
{
    public MedicationName(string Name, string Entity, string Atc)
    {
        this.Name = Name;
        this.Entity = Entity;
        this.Atc = Atc;
    }

    public string Name { get; init; }
    public string Entity { get; init; }
    public string Atc { get; init; }

    // Custom ToString() method that returns the Name property value
    public override string ToString()
    {
        // Overrides the record's generated text, so lists show only the name.
        return Name;
    }

    public void Deconstruct(out string Name, out string Entity, out string Atc)
    {
        Name = this.Name;
        Entity = this.Entity;
        Atc = this.Atc;
    }
}
