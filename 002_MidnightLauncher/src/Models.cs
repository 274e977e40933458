/*
 * Groups the launcher's small option enums: closing, after-launch behavior, background, menu style
 * and offer states.
 */
namespace Midnight.Launcher;

public enum CloseBehavior { Quit, Tray, Ask }

public enum AfterLaunch { KeepOpen, Minimize, Close }

public enum BackgroundMode { Scene, Custom, Solid, Off }

public enum MenuStyle { NightSky, Classic }

public enum LookOffer { None, Waiting, Switched, Kept }

public enum OfferAnswer { Waiting, Yes, No }
