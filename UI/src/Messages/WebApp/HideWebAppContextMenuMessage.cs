/*
 * Marker message with no payload; receiving it is the signal to hide the context menu.
 */
namespace UI.Messages.WebApp;

public class HideWebAppContextMenuMessage;
