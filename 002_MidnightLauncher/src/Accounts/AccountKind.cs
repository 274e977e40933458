/*
 * Names the two account kinds the launcher distinguishes: Microsoft and Linked.
 */
namespace Midnight.Launcher.Accounts;

public enum AccountKind { Microsoft, Linked }
