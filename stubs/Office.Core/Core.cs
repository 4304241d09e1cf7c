// Stand-in for the Office core type library (office.dll, Microsoft.Office.Core): the called types, members and enum values only.
using System.Collections.Generic;

namespace Microsoft.Office.Core
{
    public enum MsoTriState { msoFalse = 0, msoTrue = -1 }
    public enum MsoAutoShapeType { msoShapeRectangle = 1 }
    public enum MsoFillType { msoFillMixed = -2, msoFillSolid = 1, msoFillPatterned, msoFillGradient, msoFillTextured, msoFillBackground, msoFillPicture }
    public enum MsoGradientColorType { msoGradientOneColor = 1, msoGradientTwoColors, msoGradientPresetColors }
    public enum MsoGradientStyle { msoGradientFromTitle = 6, msoGradientFromCenter }
    public enum MsoScaleFrom { msoScaleFromMiddle = 1 }
    public enum MsoShapeType { msoGroup = 6, msoEmbeddedOLEObject, msoPicture = 13, msoPlaceholder }
    public enum MsoTextOrientation { msoTextOrientationHorizontal = 1 }
    public enum MsoZOrderCmd { msoSendToBack = 1 }
    public enum MsoPatternType { }
    public enum MsoPresetTexture { }
    public enum MsoTextureAlignment { }
    public enum MsoPresetGradientType { }

    public class ColorFormat
    {
        public int RGB { get; set; }
        public float Brightness { get; set; }
    }

    public class GradientStop
    {
        public ColorFormat Color { get; } = new ColorFormat();
        public float Position { get; set; }
        public float Transparency { get; set; }
    }

    public class GradientStops
    {
        List<GradientStop> l = new List<GradientStop>();
        public int Count => l.Count;
        public GradientStop this[int i] => l[i - 1];
        public void Insert2(int rgb, float position, float transparency, int index, float brightness)
        {
            var s = new GradientStop { Position = position, Transparency = transparency };
            s.Color.RGB = rgb;
            s.Color.Brightness = brightness;
            l.Insert(index - 1, s);
        }
    }

    public class CommandBar
    {
        public int Height { get; }
    }

    public class CommandBars
    {
        public CommandBar this[object index] => new CommandBar();
        public virtual void ExecuteMso(string idMso) => throw new System.Runtime.InteropServices.COMException(idMso);
    }
}
