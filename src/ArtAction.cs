namespace GarsaDex {
    /// <summary>
    /// Hotspots of LauncherArtForm. None comes first because the hovered, pressed and focus fields
    /// start at the default value; the rest follow the Tab order of OnKeyDown.
    /// </summary>
    enum ArtAction {
        None,
        Play,
        Update,
        Repair,
        Settings,
        WhatsApp,
        Instagram,
        Facebook,
        Website,
        Discord,
        About,
        Minimize,
        Close
    }
}
