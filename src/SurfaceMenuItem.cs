using System;
using System.Collections.Generic;
namespace WpfDash
{
    /// <summary>One row of the menu drawn on the overlay surface.</summary>
    public class SurfaceMenuItem
    {
        public string Label { get; set; } = "";
        /// <summary>Given the item, so a checkable entry can flip its own Checked state.</summary>
        public Action<SurfaceMenuItem>? Click { get; set; }
        public bool Checkable { get; set; }
        public bool Checked { get; set; }
        /// <summary>The menu stays open after the click.</summary>
        public bool StaysOpen { get; set; }
        /// <summary>The "‹ back" row of a submenu.</summary>
        public bool IsBack { get; set; }
        /// <summary>A submenu, opened in place of this menu.</summary>
        public List<SurfaceMenuItem>? Children { get; set; }
    }
}
