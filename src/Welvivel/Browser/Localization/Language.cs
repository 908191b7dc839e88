namespace Welvivel.Browser.Localization {
    /// <summary>
    /// The languages the host application can pass with --language; Program maps each name to a
    /// browser locale.
    /// </summary>
    enum Language {
        Unknown,
        English_USA,
        German,
        Spanish,
        French,
        Italian,
        Dutch,
        Chinese_Simplified,
        Chinese_Traditional,
        Japanese,
        Korean,
        Russian,
        Czech,
        Polish,
        Hungarian,
        Brazilian_Portuguese,
        English_GB
    }
}
