/*
 * The kinds of control a ConfigSettingAttribute asks the settings screen to draw for its field.
 * GUIManager picks the renderer and the height estimate by this value.
 */
namespace LongHaulOverhaul.Config
{
    /// <summary>
    /// Toggle for bool fields, KeyBind for KeyCode fields, Slider for float fields with a range and
    /// Dropdown for string fields whose options sit in ConfigSettings.
    /// </summary>
    public enum ConfigSettingType
    {
        Toggle,
        KeyBind,
        Slider,
        Dropdown
    }
}
