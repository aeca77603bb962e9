/*
 * Size presets that the button factories assign to a button's ButtonSize property.
 */
namespace CommonUI.Components;

public enum AfButtonSize
{
    NONE,
    BUTTON_50X25,
    BUTTON_75X25,
    BUTTON_100X25,
    BUTTON_125X25,
    BUTTON_150X25,
    BUTTON_200X25,
    ICON_25x25,
    ICON_30x30
}
