namespace Alvavan.Shared.Configuration;

/// <summary>Tells that a setting has changed.</summary>
public class SettingChangedArgs : EventArgs
{
}
