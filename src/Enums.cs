/// <summary>
/// Small sets of named choices for render quality, special effects, flip protection, app state and
/// timer sections.
/// </summary>
public enum RenderQuality {
    Low,
    High
}

public enum SpecialEffect {
    None,
    LightRotate
}

public enum FlipProtectionLevel {
    None,
    Interpolate50,
    Interpolate75
}

public enum AppState {
    Play,
    Select
}

public enum TimerSection {
    playTime,
    selectTime,
    createTime,
    shareTime
}
