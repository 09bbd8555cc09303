/*
 * Property bag describing a custom button: image, tooltip text and integer tag.
 */
using System.Drawing; 
using System;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    public class CustomButtonDescription
    {
        public Bitmap Image { get; set; }
        public String ToolTip { get; set; }
        public int Tag { get; set; }
    }
}
