/*
 * Settings from the ini file or the settings prompt; strings default to empty, Port to zero.
 */
namespace QuavoVel.Backup;

public sealed class ServerCredentials
{
    public string ServerIP { get; set; } = string.Empty;

    public string DbName { get; set; } = string.Empty;

    public int Port { get; set; }

    public string UserID { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;
}
