/*
 * Keeps the app's light or dark look by overwriting named brush entries in the application-wide
 * resource dictionary, so elements that look those keys up dynamically repaint when the theme
 * changes. One shared instance holds the current mode in IsDarkMode. ApplyTheme picks one of two
 * private methods, which write the same set of keys with different colors, and then raises
 * ThemeChanged. The mode is stored as a lower-case "true"/"false" string under the DarkModeEnabled
 * key in the executable's appSettings and read back by LoadThemePreference. ToggleTheme flips the
 * mode, applies it, then saves it.
 */
using System;
using System.Configuration;
using System.Windows;
using System.Windows.Media;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Centralized theme management system for FENTAZO Desktop application
    /// Handles Light and Dark themes with persistence and runtime switching
    /// </summary>
    public class ThemeManager
    {
        /// <summary>
        /// Created lazily by Instance. It is never reset, so all callers share one object and one
        /// IsDarkMode value.
        /// </summary>
        private static ThemeManager _instance;
        private static readonly object _lock = new object();

        /// <summary>
        /// Double-checked lazy creation: the first null test skips the lock once the object exists,
        /// and the lock serializes the first creation.
        /// </summary>
        public static ThemeManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        // Checked again inside the lock because another thread may have created
                        // the instance while this one waited; without it a second instance could
                        // replace the first.
                        if (_instance == null)
                        {
                            _instance = new ThemeManager();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Private so that Instance is the only way to get an object.
        /// </summary>
        private ThemeManager() { }

        /// <summary>
        /// Starts false on a new instance and changes only in ApplyTheme. LoadThemePreference does
        /// not set it, so until a loaded value is passed to ApplyTheme this reports light mode
        /// whatever was saved.
        /// </summary>
        public bool IsDarkMode { get; private set; }

        /// <summary>
        /// Event raised when theme is changed
        /// </summary>
        public event EventHandler ThemeChanged;

        /// <summary>
        /// Apply theme by dynamically replacing resource dictionary values
        /// </summary>
        /// <param name="isDarkMode">True for dark mode, false for light mode</param>
        public void ApplyTheme(bool isDarkMode)
        {
            try
            {
                // Set before any brush is written and before ThemeChanged fires, so handlers
                // reading IsDarkMode see the new mode.
                IsDarkMode = isDarkMode;

                // Get current application resources
                var resources = Application.Current.Resources;

                // Update each brush resource for the selected theme
                if (isDarkMode)
                {
                    // Both branches write exactly the same keys, so either call fully overwrites
                    // the other theme. A key added to only one method would keep the previous
                    // theme's brush after a switch. New brush objects replace the old entries, and
                    // WPF updates DynamicResource references to a replaced key but not
                    // StaticResource references already resolved. The brushes are created on the
                    // calling thread, which is why this belongs on the UI thread.
                    ApplyDarkTheme(resources);
                }
                else
                {
                    ApplyLightTheme(resources);
                }

                // Raise theme changed event
                ThemeChanged?.Invoke(this, EventArgs.Empty);

                System.Diagnostics.Debug.WriteLine($"✓ Theme applied: {(isDarkMode ? "Dark" : "Light")} mode");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"✗ Error applying theme: {ex.Message}");
                // Any failure, including one thrown by a ThemeChanged handler, is logged and
                // rethrown as a plain Exception wrapping the original. Keys written before the
                // failure keep their new brushes.
                throw new Exception($"Failed to apply theme: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Apply dark theme brushes
        /// </summary>
        private void ApplyDarkTheme(ResourceDictionary resources)
        {
            // Update background colors
            resources["PrimaryBackground"] = new SolidColorBrush(Color.FromRgb(0x0D, 0x11, 0x17));
            // FromRgb sets alpha to 0xFF, so every brush built this way is fully opaque.
            resources["SecondaryBackground"] = new SolidColorBrush(Color.FromRgb(0x16, 0x1B, 0x22));
            resources["TertiaryBackground"] = new SolidColorBrush(Color.FromRgb(0x21, 0x26, 0x2D));
            resources["CardBackground"] = new SolidColorBrush(Color.FromRgb(0x16, 0x1B, 0x22));

            // Update border colors
            resources["BorderBrush"] = new SolidColorBrush(Color.FromRgb(0x30, 0x36, 0x3D));
            resources["BorderBrushLight"] = new SolidColorBrush(Color.FromRgb(0x21, 0x26, 0x2D));
            resources["HoverBackground"] = new SolidColorBrush(Color.FromRgb(0x21, 0x26, 0x2D));
            // The only translucent background in this theme: alpha 0x28 is 40 of 255, about 16%
            // opacity over whatever lies beneath.
            resources["AccentSoftBackground"] = new SolidColorBrush(Color.FromArgb(0x28, 0x2E, 0xA0, 0x43));

            // Update text colors
            resources["PrimaryText"] = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
            resources["SecondaryText"] = new SolidColorBrush(Color.FromRgb(0x8B, 0x94, 0x9E));
            resources["TertiaryText"] = new SolidColorBrush(Color.FromRgb(0x6E, 0x76, 0x81));
            resources["CaptionText"] = new SolidColorBrush(Color.FromRgb(0x6E, 0x76, 0x81));
            resources["HeaderText"] = new SolidColorBrush(Color.FromRgb(0x2E, 0xA0, 0x43)); // Título verde 2EA043

            // Update window/panel backgrounds
            resources["WindowBackground"] = new SolidColorBrush(Color.FromRgb(0x0D, 0x11, 0x17));
            resources["SidebarBackground"] = new SolidColorBrush(Color.FromRgb(0x16, 0x1B, 0x22));

            // Update accent colors
            resources["QuickBooksGreen"] = new SolidColorBrush(Color.FromRgb(0x23, 0x86, 0x36));
            resources["QuickBooksGreenLight"] = new SolidColorBrush(Color.FromRgb(0x2E, 0xA0, 0x43));
            resources["QuickBooksGreenDark"] = new SolidColorBrush(Color.FromRgb(0x1A, 0x5F, 0x2A));
            resources["VibrantBlue"] = new SolidColorBrush(Color.FromRgb(0x1F, 0x6F, 0xEB));
            resources["VibrantBlueLight"] = new SolidColorBrush(Color.FromRgb(0x38, 0x8B, 0xFD));
            resources["VibrantBlueDark"] = new SolidColorBrush(Color.FromRgb(0x0D, 0x41, 0x9D));
            resources["VibrantPurple"] = new SolidColorBrush(Color.FromRgb(0x89, 0x57, 0xE5));
            resources["VibrantPurpleLight"] = new SolidColorBrush(Color.FromRgb(0x9B, 0x6C, 0xF7));
            resources["VibrantPurpleDark"] = new SolidColorBrush(Color.FromRgb(0x6B, 0x3F, 0xA8));
            resources["VibrantOrange"] = new SolidColorBrush(Color.FromRgb(0xD2, 0x99, 0x22));
            resources["VibrantOrangeLight"] = new SolidColorBrush(Color.FromRgb(0xE3, 0xB3, 0x41));
            resources["VibrantOrangeDark"] = new SolidColorBrush(Color.FromRgb(0xB5, 0x84, 0x1F));

            // Update gradient colors
            resources["QuickBooksGreenGradient"] = new SolidColorBrush(Color.FromRgb(0x23, 0x86, 0x36));
            // Despite the key names, these entries are solid brushes and reuse the same colors as
            // the matching base accent keys above.
            resources["VibrantBlueGradient"] = new SolidColorBrush(Color.FromRgb(0x1F, 0x6F, 0xEB));
            resources["VibrantPurpleGradient"] = new SolidColorBrush(Color.FromRgb(0x89, 0x57, 0xE5));
            resources["VibrantOrangeGradient"] = new SolidColorBrush(Color.FromRgb(0xD2, 0x99, 0x22));

            // Update shadow colors
            resources["ShadowColor"] = new SolidColorBrush(Color.FromArgb(0x40, 0x00, 0x00, 0x00));
            // Shadow entries share alpha 0x40, 64 of 255, about 25% opacity. Each colored one
            // repeats its accent's RGB.
            resources["GreenShadowColor"] = new SolidColorBrush(Color.FromArgb(0x40, 0x23, 0x86, 0x36));
            resources["BlueShadowColor"] = new SolidColorBrush(Color.FromArgb(0x40, 0x1F, 0x6F, 0xEB));
            resources["PurpleShadowColor"] = new SolidColorBrush(Color.FromArgb(0x40, 0x89, 0x57, 0xE5));
            resources["OrangeShadowColor"] = new SolidColorBrush(Color.FromArgb(0x40, 0xD2, 0x99, 0x22));

            // Update menu card backgrounds
            resources["IR1Background"] = new SolidColorBrush(Color.FromRgb(0x1A, 0x5F, 0x2A));
            // Each card background below pairs with the card text key of the same prefix further
            // down; in this theme backgrounds use the darker accent shades and texts use the base
            // accents.
            resources["IR2Background"] = new SolidColorBrush(Color.FromRgb(0x0D, 0x41, 0x9D));
            resources["ACTBackground"] = new SolidColorBrush(Color.FromRgb(0xB5, 0x84, 0x1F));
            resources["IT1Background"] = new SolidColorBrush(Color.FromRgb(0x6B, 0x3F, 0xA8));
            resources["IR3Background"] = new SolidColorBrush(Color.FromRgb(0xB5, 0x84, 0x1F));
            resources["IR17Background"] = new SolidColorBrush(Color.FromRgb(0x0D, 0x41, 0x9D));
            resources["PagosBackground"] = new SolidColorBrush(Color.FromRgb(0x1A, 0x5F, 0x2A));

            // Update menu card text colors
            resources["IR1Text"] = new SolidColorBrush(Color.FromRgb(0x23, 0x86, 0x36));
            resources["IR2Text"] = new SolidColorBrush(Color.FromRgb(0x1F, 0x6F, 0xEB));
            resources["ACTText"] = new SolidColorBrush(Color.FromRgb(0xD2, 0x99, 0x22));
            resources["IT1Text"] = new SolidColorBrush(Color.FromRgb(0x89, 0x57, 0xE5));
            resources["IR3Text"] = new SolidColorBrush(Color.FromRgb(0xD2, 0x99, 0x22));
            resources["IR17Text"] = new SolidColorBrush(Color.FromRgb(0x1F, 0x6F, 0xEB));
            resources["PagosText"] = new SolidColorBrush(Color.FromRgb(0x23, 0x86, 0x36));
        }

        /// <summary>
        /// Apply light theme brushes
        /// </summary>
        private void ApplyLightTheme(ResourceDictionary resources)
        {
            // Update background colors
            resources["PrimaryBackground"] = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
            // Light values for the same keys as the dark method, in the same grouping and order.
            resources["SecondaryBackground"] = new SolidColorBrush(Color.FromRgb(0xF8, 0xF9, 0xFA));
            resources["TertiaryBackground"] = new SolidColorBrush(Color.FromRgb(0xE8, 0xF5, 0xE8));
            resources["CardBackground"] = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));

            // Update border colors
            resources["BorderBrush"] = new SolidColorBrush(Color.FromRgb(0xE9, 0xEC, 0xEF));
            resources["BorderBrushLight"] = new SolidColorBrush(Color.FromRgb(0xF0, 0xF8, 0xFF));
            resources["HoverBackground"] = new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9));
            // Unlike the dark theme, this entry is opaque.
            resources["AccentSoftBackground"] = new SolidColorBrush(Color.FromRgb(0xE8, 0xF5, 0xE9));

            // Update text colors
            resources["PrimaryText"] = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x2E));
            resources["SecondaryText"] = new SolidColorBrush(Color.FromRgb(0x16, 0x21, 0x3E));
            resources["TertiaryText"] = new SolidColorBrush(Color.FromRgb(0x0F, 0x34, 0x60));
            resources["CaptionText"] = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66));
            resources["HeaderText"] = new SolidColorBrush(Color.FromRgb(0x2C, 0xA0, 0x1C));

            // Update window/panel backgrounds
            resources["WindowBackground"] = new SolidColorBrush(Color.FromRgb(0xF4, 0xF6, 0xF8));
            resources["SidebarBackground"] = new SolidColorBrush(Color.FromRgb(0xF8, 0xF9, 0xFA));

            // Update accent colors
            resources["QuickBooksGreen"] = new SolidColorBrush(Color.FromRgb(0x2C, 0xA0, 0x1C));
            resources["QuickBooksGreenLight"] = new SolidColorBrush(Color.FromRgb(0x28, 0xA7, 0x45));
            resources["QuickBooksGreenDark"] = new SolidColorBrush(Color.FromRgb(0x1E, 0x7E, 0x34));
            resources["VibrantBlue"] = new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD4));
            resources["VibrantBlueLight"] = new SolidColorBrush(Color.FromRgb(0x00, 0xA4, 0xEF));
            resources["VibrantBlueDark"] = new SolidColorBrush(Color.FromRgb(0x00, 0x5A, 0x9E));
            resources["VibrantPurple"] = new SolidColorBrush(Color.FromRgb(0x6F, 0x42, 0xC1));
            resources["VibrantPurpleLight"] = new SolidColorBrush(Color.FromRgb(0x8B, 0x5F, 0xD9));
            resources["VibrantPurpleDark"] = new SolidColorBrush(Color.FromRgb(0x5A, 0x32, 0xA3));
            resources["VibrantOrange"] = new SolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x35));
            resources["VibrantOrangeLight"] = new SolidColorBrush(Color.FromRgb(0xFF, 0x8C, 0x5F));
            resources["VibrantOrangeDark"] = new SolidColorBrush(Color.FromRgb(0xE8, 0x5D, 0x2A));

            // Update gradient colors
            resources["QuickBooksGreenGradient"] = new SolidColorBrush(Color.FromRgb(0x2C, 0xA0, 0x1C));
            // As in the dark theme, these keys repeat the base accent colors as solid brushes.
            resources["VibrantBlueGradient"] = new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD4));
            resources["VibrantPurpleGradient"] = new SolidColorBrush(Color.FromRgb(0x6F, 0x42, 0xC1));
            resources["VibrantOrangeGradient"] = new SolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x35));

            // Update shadow colors
            resources["ShadowColor"] = new SolidColorBrush(Color.FromArgb(0x40, 0x00, 0x00, 0x00));
            // Same 0x40 alpha as the dark shadows; only the RGB follows the light accents.
            resources["GreenShadowColor"] = new SolidColorBrush(Color.FromArgb(0x40, 0x2C, 0xA0, 0x1C));
            resources["BlueShadowColor"] = new SolidColorBrush(Color.FromArgb(0x40, 0x00, 0x78, 0xD4));
            resources["PurpleShadowColor"] = new SolidColorBrush(Color.FromArgb(0x40, 0x6F, 0x42, 0xC1));
            resources["OrangeShadowColor"] = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0x6B, 0x35));

            // Update menu card backgrounds
            resources["IR1Background"] = new SolidColorBrush(Color.FromRgb(0xE8, 0xF5, 0xE8));
            // In this theme card backgrounds are pale tints and the card text keys below use the
            // base accents.
            resources["IR2Background"] = new SolidColorBrush(Color.FromRgb(0xF0, 0xF8, 0xFF));
            resources["ACTBackground"] = new SolidColorBrush(Color.FromRgb(0xFF, 0xF8, 0xF0));
            resources["IT1Background"] = new SolidColorBrush(Color.FromRgb(0xF8, 0xF0, 0xFF));
            resources["IR3Background"] = new SolidColorBrush(Color.FromRgb(0xFF, 0xF8, 0xF0));
            resources["IR17Background"] = new SolidColorBrush(Color.FromRgb(0xF0, 0xF8, 0xFF));
            resources["PagosBackground"] = new SolidColorBrush(Color.FromRgb(0xE8, 0xF5, 0xE8));

            // Update menu card text colors
            resources["IR1Text"] = new SolidColorBrush(Color.FromRgb(0x2C, 0xA0, 0x1C));
            resources["IR2Text"] = new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD4));
            resources["ACTText"] = new SolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x35));
            resources["IT1Text"] = new SolidColorBrush(Color.FromRgb(0x6F, 0x42, 0xC1));
            resources["IR3Text"] = new SolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x35));
            resources["IR17Text"] = new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD4));
            resources["PagosText"] = new SolidColorBrush(Color.FromRgb(0x2C, 0xA0, 0x1C));
        }

        /// <summary>
        /// Save theme preference to the application settings
        /// </summary>
        /// <param name="isDarkMode">True for dark mode, false for light mode</param>
        public void SaveThemePreference(bool isDarkMode)
        {
            try
            {
                // Logged in Spanish through FileLogger, while the Debug lines use English.
                FileLogger.Debug($"Guardando preferencia de tema: {(isDarkMode ? "Dark" : "Light")} mode");

                // Open the executable's configuration file
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                // Check if DarkModeEnabled setting exists
                if (config.AppSettings.Settings["DarkModeEnabled"] != null)
                {
                    // Update existing setting
                    config.AppSettings.Settings["DarkModeEnabled"].Value = isDarkMode.ToString().ToLower();
                    // ToLower turns bool.ToString's "True"/"False" into "true"/"false"; bool.Parse
                    // on load accepts either casing.
                    FileLogger.Debug("Actualizando configuración DarkModeEnabled existente");
                }
                else
                {
                    // Add new setting
                    config.AppSettings.Settings.Add("DarkModeEnabled", isDarkMode.ToString().ToLower());
                    FileLogger.Debug("Agregando nueva configuración DarkModeEnabled");
                }

                // Save the configuration
                config.Save(ConfigurationSaveMode.Modified);
                // Save writes only changed settings to the executable's config file.
                // RefreshSection drops the cached appSettings so the next
                // ConfigurationManager.AppSettings read, as in LoadThemePreference, sees the new
                // value instead of the one loaded at startup.
                ConfigurationManager.RefreshSection("appSettings");

                // Reached only after the file was written and the section refreshed.
                FileLogger.Info($"✅ Preferencia de tema guardada: {(isDarkMode ? "Dark" : "Light")} mode");
                System.Diagnostics.Debug.WriteLine($"✓ Theme preference saved: {(isDarkMode ? "Dark" : "Light")} mode");
            }
            catch (Exception ex)
            {
                FileLogger.Error("Error guardando preferencia de tema", ex);
                System.Diagnostics.Debug.WriteLine($"✗ Error saving theme preference: {ex.Message}");
                // Any failure opening, changing or saving the config is logged through both
                // channels and rethrown wrapped, so callers such as ToggleTheme see the exception.
                throw new Exception($"Failed to save theme preference: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Load saved theme preference
        /// </summary>
        /// <returns>True for dark mode preferred, false for light mode</returns>
        public bool LoadThemePreference()
        {
            try
            {
                // Reads the cached appSettings section; a missing key yields null.
                var savedSetting = ConfigurationManager.AppSettings["DarkModeEnabled"];
                // A missing key becomes "false". bool.Parse accepts "true" or "false" in any
                // casing with surrounding spaces; any other text, for example "1" or "yes", throws
                // FormatException and lands in the catch below.
                var isDarkMode = bool.Parse(savedSetting ?? "false");

                System.Diagnostics.Debug.WriteLine($"✓ Theme preference loaded: {(isDarkMode ? "Dark" : "Light")} mode");
                return isDarkMode;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"✗ Error loading theme preference: {ex.Message}");
                // Parse errors never reach the caller; any failure here means light mode.
                return false; // Default to light mode
            }
        }

        /// <summary>
        /// Toggle between light and dark themes
        /// </summary>
        public void ToggleTheme()
        {
            // Based on the in-memory mode, not the saved setting, so the result depends on what
            // ApplyTheme last set.
            var newTheme = !IsDarkMode;
            ApplyTheme(newTheme);
            // Saved only after applying succeeds: if ApplyTheme throws, nothing is written. If
            // saving throws, the new theme stays on screen while the file keeps the old value.
            SaveThemePreference(newTheme);
        }

        /// <summary>
        /// Get theme-appropriate icon for theme toggle button
        /// </summary>
        public string GetThemeToggleIcon()
        {
            // Shows the target mode: a sun while dark, a moon while light. U+FE0F is the variation
            // selector that asks for emoji presentation of the sun character.
            return IsDarkMode ? "☀\uFE0F" : "🌙";
        }

        /// <summary>
        /// Get theme-appropriate tooltip for theme toggle button
        /// </summary>
        public string GetThemeToggleTooltip()
        {
            // Spanish text naming the mode a toggle would switch to, light while dark and dark
            // while light, matching the icon.
            return IsDarkMode ? "Cambiar a modo claro" : "Cambiar a modo oscuro";
        }
    }
}
