/*
 * Holds the values the data reader reads; every string defaults to empty.
 */
namespace QuavoVel.Backup;

public sealed class DravoliaDBData
{
    public string DataDir { get; set; } = string.Empty;

    public string DbName { get; set; } = string.Empty;

    public string NazwiskoNotariusza { get; set; } = string.Empty;

    public string WersjaDB { get; set; } = string.Empty;
}
