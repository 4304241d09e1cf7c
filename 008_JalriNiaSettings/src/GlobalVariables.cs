/*
 * Holds process-wide values in one eagerly created instance: configuration and image paths, WPF
 * font and glyph caches, a font line-spacing factor and the thumbnail green-screen colour. Derived
 * values are computed on first access and cached, and later reads return the cache even if their
 * inputs change, so RestartFile keeps the ConfigPath seen when it was first read. Each cache has
 * its own lock object. FontGlyph holds its lock while calling FontFamily, which takes the family
 * lock, and GreenScreenColor holds the colour lock while getRGB re-enters it on the same thread.
 * FontMetric tries GDI+ before a WPF fallback.
 */
using System.Globalization;
using System;
using System.Collections.Generic;
using JalriNia.Utility.Configuration;
using System.Drawing;
using System.Windows.Media;
using System.IO;
using System.Drawing.Drawing2D;
using log4net;
using System.Reflection;
namespace JalriNia.Settings
{
    /// <summary>
    /// Singleton holding system-specific configurations
    /// </summary>
    public class GlobalVariables
    {
        #region << logging >>
        /// <summary>
        /// Logger named after this class's type.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        #region << singleton implementation >>
        // static holder for instance
        private static readonly GlobalVariables _instance = new GlobalVariables();

        // to prevent instantiation
        private GlobalVariables()
        {
        }

        // accessor for instance
        public static GlobalVariables Instance
        {
            get
            {
                return _instance;
            }
        }
        #endregion

        #region << property definitions >>
        /// <summary>
        /// The default already ends with a backslash, as the setter guarantees for assigned values.
        /// </summary>
        private string _configPath = @"C:\JALVOROConfigPath\";
        public string ConfigPath
        {
            get
            {
                return _configPath;
            }
            set
            {
                // Appends a backslash when missing, e.g. D:\cfg becomes D:\cfg\; null stays null.
                // RestartFile concatenates "Input" straight onto this value and relies on the
                // separator.
                _configPath = value;
                if ((_configPath != null) && (!_configPath.EndsWith(@"\")))
                {
                    _configPath += @"\";
                }
            }
        }

        private string _imagesFolder = null;
        public string ImagesFolder
        {
            get
            {
                if (_imagesFolder == null)
                {
                    // Resolves from the folder of the assembly that contains this class, e.g.
                    // C:\app gives C:\app\images/.
                    _imagesFolder = Path.Combine(
                        Path.GetDirectoryName(
                            System.Reflection.Assembly.GetExecutingAssembly().Location),
                        @"images/");
                }
                return _imagesFolder;
            }
        }

        private string _restartFile = null;
        public string RestartFile
        {
            get
            {
                if (_restartFile == null)
                {
                    // With the default ConfigPath this gives C:\JALVOROConfigPath\Input\0.restart;
                    // it is fixed at first read.
                    _restartFile = Path.Combine(
                        Instance.ConfigPath + "Input",
                        "0.restart");
                }

                return _restartFile;
            }
        }

        public string RedImagePath
        {
            get
            {
                // Plain concatenation, e.g. C:\app\images/ gives C:\app\images/red.png.
                return ImagesFolder + "red.png";
            }
        }

        object _ffMutex = new object();
        public System.Windows.Media.FontFamily FontFamily(string fontName)
        {
            // The caches are static, and this lock is per instance, which here is the single
            // instance.
            lock (_ffMutex)
            {
                if (WpfFonts._fontFamilies == null)
                {
                    WpfFonts._fontFamilies = new Dictionary<string, System.Windows.Media.FontFamily>();
                }
                // Keys are matched exactly and case-sensitively, so "Arial" and "arial" get
                // separate entries.
                if (WpfFonts._fontFamilies.ContainsKey(fontName))
                {
                    return WpfFonts._fontFamilies[fontName];
                }
                else
                {
                    System.Windows.Media.FontFamily newFont =
                        new System.Windows.Media.FontFamily(fontName);
                    WpfFonts._fontFamilies.Add(fontName, newFont);
                    return newFont;
                }
            }
        }

        object _fgMutex = new object();
        public System.Windows.Media.GlyphTypeface FontGlyph(string fontFace, bool fontItalic, bool fontBold)
        {
            // Key joins face, italic and bold, e.g. Arial italic not bold gives
            // "Arial.True.False".
            string gi = fontFace + "." + fontItalic + "." + fontBold;
            System.Windows.Media.GlyphTypeface gf = null;

            lock (_fgMutex)
            {
                if (WpfFonts._fontGlyphs == null)
                {
                    WpfFonts._fontGlyphs = new Dictionary<string, System.Windows.Media.GlyphTypeface>();
                }
                if (WpfFonts._fontGlyphs.ContainsKey(gi))
                {
                    gf = WpfFonts._fontGlyphs[gi];
                }
                else
                {
                    // figure out what the metrics are
                    System.Windows.Media.FontFamily ff = Instance.FontFamily(fontFace);
                    // Builds a normal-stretch typeface in the requested style and weight to ask
                    // WPF for the glyph face.
                    System.Windows.FontStyle fs = (fontItalic) ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal;
                    System.Windows.FontWeight fw = (fontBold) ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
                    System.Windows.Media.Typeface type = new System.Windows.Media.Typeface(ff, fs, fw, System.Windows.FontStretches.Normal);
                    if (type.TryGetGlyphTypeface(out gf))
                    {
                        WpfFonts._fontGlyphs.Add(gi, gf);
                    }
                    else
                    {
                        // A failed lookup is cached as null, so it is not retried and every later
                        // call for this key returns null.
                        WpfFonts._fontGlyphs.Add(gi, null);
                    }
                }
            }
            return gf;
        }

        object _fmMutex = new object();
        Dictionary<string, Dictionary<string, double>> _fontMetrics = null;
        public double FontMetric(string fontName, string property)
        {
            double retValue = 0;
            lock (_fmMutex)
            {
                if (_fontMetrics == null)
                {
                    _fontMetrics = new Dictionary<string, Dictionary<string, double>>();
                }

                Dictionary<string, double> currMetrics;
                // Entries are added before the font is read, so a font neither reader can handle
                // stays cached with an empty dictionary.
                if (_fontMetrics.ContainsKey(fontName))
                {
                    currMetrics = _fontMetrics[fontName];
                }
                else
                {
                    currMetrics = new Dictionary<string, double>();
                    _fontMetrics.Add(fontName, currMetrics);
                    try
                    {
                        System.Drawing.FontFamily ff = new System.Drawing.FontFamily(fontName);
                        // FM_FACTOR is line spacing over em height, e.g. 2355 / 2048 gives about
                        // 1.15.
                        currMetrics.Add("FM_FACTOR", (double)ff.GetLineSpacing(System.Drawing.FontStyle.Regular) / (double)ff.GetEmHeight(System.Drawing.FontStyle.Regular));
                    }
                    catch 
                    {
                        log.WarnFormat("Could not read font '{0}', this could be an OpenType font. Trying OpenType font reader.", fontName);

                        WpfLineSpacing(fontName, currMetrics);
                    }
                }
                // FM_FACTOR is the only key ever stored, so any other property name, or a font
                // with no stored factor, throws KeyNotFoundException.
                retValue = currMetrics[property];
            }
            return retValue;
        }

        /// <summary>
        /// The WPF fallback of FontMetric, in a method of its own (never inlined) so that FontMetric
        /// compiles and runs its GDI+ path where WPF is missing.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void WpfLineSpacing(string fontName, Dictionary<string, double> currMetrics)
        {
            System.Windows.Media.FontFamily family = new System.Windows.Media.FontFamily(fontName);
            // Uses the first regular-style, normal-weight face found; if there is none, nothing is
            // added.
            foreach (System.Windows.Media.FamilyTypeface tf in family.FamilyTypefaces)
            {
                if (tf.Style == System.Windows.FontStyles.Normal && tf.Weight == System.Windows.FontWeights.Normal)
                {
                    // WPF's FontFamily.LineSpacing is already expressed in ems, matching the GDI+
                    // ratio.
                    currMetrics.Add("FM_FACTOR", family.LineSpacing);
                    // Stopping here keeps Add from throwing on a second matching typeface.
                    break;
                }
            }
        }

        object _rgbMutex = new object();
        /// <summary>
        /// -1 marks a channel not yet read, since a real channel is always 0 to 255.
        /// </summary>
        private int _greenScreen_R = -1;
        private int _greenScreen_G = -1;
        private int _greenScreen_B = -1;
        private void getRGB()
        {
            lock (_rgbMutex)
            {
                int rgb = 0;
                // Parses hex text; non-hex text throws FormatException, and the cast keeps the low
                // 32 bits of the Int64.
                rgb = (int)Int64.Parse(ConfigurationHelper.GetGlobalValue("ThumbnailGreenScreenRGB", "A945A9"), NumberStyles.HexNumber);
                // Masks and shifts split the low 24 bits, e.g. FF8000 gives R 255, G 128, B 0.
                _greenScreen_R = (byte)((rgb & 0xff0000) >> 16);
                _greenScreen_G = (byte)((rgb & 0xff00) >> 8);
                _greenScreen_B = (byte)((rgb & 0xff));
            }
        }
        public byte GreenScreen_R
        {
            get
            {
                if (_greenScreen_R == -1)
                {
                    getRGB();
                }
                return (byte)_greenScreen_R;
            }
        }

        public byte GreenScreen_G
        {
            get
            {
                if (_greenScreen_G == -1)
                {
                    getRGB();
                }
                return (byte)_greenScreen_G;
            }
        }

        public byte GreenScreen_B
        {
            get
            {
                if (_greenScreen_B == -1)
                {
                    getRGB();
                }
                return (byte)_greenScreen_B;
            }
        }

        private System.Drawing.Color _greenScreenColor;
        public System.Drawing.Color GreenScreenColor
        {
            get
            {
                // Only default(Color) is empty, and FromArgb never returns it, so the colour is
                // built once.
                if (_greenScreenColor.IsEmpty)
                {
                    lock (_rgbMutex)
                    {
                        // Alpha is 255, e.g. FF8000 gives an opaque (255, 128, 0).
                        _greenScreenColor = System.Drawing.Color.FromArgb(Instance.GreenScreen_R, Instance.GreenScreen_G, Instance.GreenScreen_B);
                    }
                }
                return _greenScreenColor;
            }
        }
        #endregion

        /// <summary>
        /// The WPF-typed caches sit in this nested class, so that GlobalVariables itself loads where
        /// WPF (PresentationCore) is missing, as on Mono; only FontFamily and FontGlyph touch them.
        /// </summary>
        private static class WpfFonts
        {
            /// <summary>
            /// Built lazily under the FontFamily and FontGlyph locks.
            /// </summary>
            internal static Dictionary<string, System.Windows.Media.FontFamily> _fontFamilies = null;
            internal static Dictionary<string, System.Windows.Media.GlyphTypeface> _fontGlyphs = null;
        }
    }
}
