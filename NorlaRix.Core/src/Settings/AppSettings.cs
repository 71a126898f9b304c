/*
 * Theme and language choices; Dark and English are the zero defaults.
 */
namespace NorlaRix.Core.Settings;

public enum AppTheme { Dark, Light }

public enum AppLanguage { English, French }
