namespace rpGUARD.Localization;

/// <summary>French comes first: Loc starts at the enum's default value.</summary>
public enum Lang { Fr, En }
