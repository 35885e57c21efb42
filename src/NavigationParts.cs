/*
 * Describes application modules as plain string records and draws the owner-painted sidebar button
 * used to pick one. NavigationButton turns on user painting and double buffering in its
 * constructor, so OnPaint draws the whole face. Setting Selected triggers a repaint that switches
 * between the plain and highlighted looks.
 */
namespace JalvaRio
{
    public sealed class Module
    {
        /// <summary>
        /// Entity and EditPermission are empty strings when the constructor is not given them.
        /// </summary>
        public string Key, Title, Permission, Columns, Entity, EditPermission;
        public Module(string key,string title,string permission,string columns,string entity="",string editPermission=""){Key=key;Title=title;Permission=permission;Columns=columns;Entity=entity;EditPermission=editPermission;}
    }
    public sealed class NavigationButton : System.Windows.Forms.Button
    {
        bool selected;
        /// <summary>
        /// Invalidate is needed because the selected look exists only in OnPaint.
        /// </summary>
        public bool Selected { get { return selected; } set { selected = value; Invalidate(); } }
        public NavigationButton(string title,string key){Text=title;Name=key;AccessibleName=title;Width=216;Height=38;Margin=new System.Windows.Forms.Padding(0,0,0,2);FlatStyle=System.Windows.Forms.FlatStyle.Flat;FlatAppearance.BorderSize=0;Cursor=System.Windows.Forms.Cursors.Hand;SetStyle(System.Windows.Forms.ControlStyles.UserPaint|System.Windows.Forms.ControlStyles.AllPaintingInWmPaint|System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer,true);}
        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            // The selected state adds a lighter background box and a 4-pixel amber bar at the left
            // edge, inset 9 pixels from the top and bottom.
            var g=e.Graphics;g.Clear(Theme.Navy);if(selected){PaintKit.Box(g,new System.Drawing.Rectangle(0,2,Width-4,Height-4),System.Drawing.Color.FromArgb(38,50,66),8);PaintKit.Box(g,new System.Drawing.Rectangle(0,9,4,Height-18),Theme.Amber,2);}
            using var font=new System.Drawing.Font("Segoe UI"+(selected?" Semibold":""),9.5F,selected?System.Drawing.FontStyle.Bold:System.Drawing.FontStyle.Regular);
            // Text starts 16 pixels in, which clears the amber bar.
            PaintKit.Text(g,Text,font,selected?System.Drawing.Color.White:System.Drawing.Color.FromArgb(190,200,213),new System.Drawing.Rectangle(16,0,Width-20,Height));
        }
    }
}
