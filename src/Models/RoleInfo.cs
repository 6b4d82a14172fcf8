/*
 * Plain holders for role attributes and granted privileges, with each text property defaulting to
 * empty. A role's memberships are kept as one MemberOf string rather than a list.
 */
namespace PostgreSqlStudio.Models;

public sealed class RoleInfo
{
    public string Name { get; init; } = string.Empty;
    public bool CanLogin { get; init; }
    public bool IsSuperuser { get; init; }
    public bool CanCreateDatabase { get; init; }
    public bool CanCreateRole { get; init; }
    public string MemberOf { get; init; } = string.Empty;
}

public sealed class PrivilegeInfo
{
    public string Grantee { get; init; } = string.Empty;
    public string ObjectType { get; init; } = string.Empty;
    public string ObjectName { get; init; } = string.Empty;
    public string Privilege { get; init; } = string.Empty;
    public bool Grantable { get; init; }
}
