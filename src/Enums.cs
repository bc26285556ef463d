/*
 * Plain enumerations naming the choices for items, icons, sections, badges, checks, taskbar edges,
 * service status and flyouts.
 */
namespace TrayBar;

public enum ItemKind { App, Service, Flow }
public enum ItemIconMode { Auto, Image, Letter }
public enum SectionKind { Widgets, Search }
public enum SectionLayout { Grid, List }
public enum BadgeDisplay { OnIcon, InListOnly, Off }
public enum CheckMethod { IcmpPing, HttpGet, TcpPort }
public enum TaskbarEdge  { Left, Top, Right, Bottom }
/// <summary>
/// Unknown comes first, so a default ServiceStatus value is Unknown.
/// </summary>
public enum ServiceStatus { Unknown, Checking, Online, Offline }
public enum FlyoutMode { Cards, Minimal }
