// Stand-in for Windows' firewall COM interop assembly (NetFwTypeLib). Declarations only: the
// objects behind these types come from Type.GetTypeFromProgID, which Mono does not have, so here
// every firewall call fails before any member is reached. It holds only what JaltaLin calls.
namespace NetFwTypeLib
{
  public enum NET_FW_SCOPE_
  {
    NET_FW_SCOPE_ALL = 0
  }

  public enum NET_FW_IP_VERSION_
  {
    NET_FW_IP_VERSION_ANY = 2
  }

  public enum NET_FW_PROFILE_TYPE2_
  {
    NET_FW_PROFILE2_PRIVATE = 2,
    NET_FW_PROFILE2_PUBLIC = 4
  }

  public enum NET_FW_ACTION_
  {
    NET_FW_ACTION_BLOCK = 0,
    NET_FW_ACTION_ALLOW = 1
  }

  public enum NET_FW_RULE_DIRECTION_
  {
    NET_FW_RULE_DIR_OUT = 2
  }

  public interface INetFwMgr
  {
    INetFwPolicy LocalPolicy { get; }
  }

  public interface INetFwPolicy
  {
    INetFwProfile CurrentProfile { get; }
  }

  public interface INetFwProfile
  {
    INetFwAuthorizedApplications AuthorizedApplications { get; }
  }

  public interface INetFwAuthorizedApplications
  {
    void Add(INetFwAuthorizedApplication app);
    void Remove(string imageFileName);
  }

  public interface INetFwAuthorizedApplication
  {
    string Name { get; set; }
    bool Enabled { get; set; }
    string ProcessImageFileName { get; set; }
    NET_FW_SCOPE_ Scope { get; set; }
    NET_FW_IP_VERSION_ IpVersion { get; set; }
  }

  public interface INetFwPolicy2
  {
    INetFwRules Rules { get; }
    void set_DefaultOutboundAction(NET_FW_PROFILE_TYPE2_ profileType, NET_FW_ACTION_ action);
  }

  public interface INetFwRules
  {
    void Add(INetFwRule2 rule);
    void Remove(string name);
  }

  public interface INetFwRule2
  {
    string Name { get; set; }
    string Description { get; set; }
    string ApplicationName { get; set; }
    NET_FW_RULE_DIRECTION_ Direction { get; set; }
    NET_FW_ACTION_ Action { get; set; }
    bool Enabled { get; set; }
  }
}
