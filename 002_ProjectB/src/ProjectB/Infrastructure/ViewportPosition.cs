/*
 * Holds a sub-rectangle of a viewport as two fractional corners, where (0,0) to (1,1) covers the
 * whole viewport. It turns that rectangle into a pixel Viewport placed inside a given one. The
 * corner properties read and write the two stored points; TopRight and BottomLeft each touch one
 * coordinate of each point.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
  public class ViewportPosition
  {
    private Vector2 m_start;
    private Vector2 m_end;

    public ViewportPosition()
    {
      m_start.X = 0;
      m_start.Y = 0;
      m_end.X = 1;
      m_end.Y = 1;
    }

    public ViewportPosition(float left, float top, float right, float bottom)
    {
      m_start.X = left;
      m_start.Y = top;
      m_end.X = right;
      m_end.Y = bottom;
    }

    public Vector2 TopLeft
    {
      get { return m_start; } set { m_start = value; }
    }

    public Vector2 BottomRight
    {
      get { return m_end; } set { m_end = value; }
    }

    public Vector2 TopRight
    {
      get { return new Vector2(m_end.X, m_start.Y); }
      // Only the top edge and the right edge change. The bottom-left values stay as they were.
      set { m_start.Y = value.Y; m_end.X = value.X; }
    }

    public Vector2 BottomLeft
    {
      get { return new Vector2(m_start.X, m_end.Y); }
      set { m_start.X = value.X; m_end.Y = value.Y; }
    }

    public Viewport GetModifedViewport(Viewport maxViewport)
    {      
      // Example: a 1280x720 viewport at (0,0), with start (0.5,0) and end (1,0.5), gives X 640, Y
      // 0, width 640, height 360. The casts truncate toward zero.
      int newX =  maxViewport.X + (int)(maxViewport.Width * m_start.X);
      int newY = maxViewport.Y + (int)(maxViewport.Height * m_start.Y);
      int newWidth = (int)(maxViewport.Width * (m_end.X - m_start.X));
      int newHeight = (int)(maxViewport.Height * (m_end.Y - m_start.Y));
      return new Viewport(newX, newY, newWidth, newHeight);
    }

    /// <summary>
    /// Like GetModifedViewport, but the result is clipped at the right and bottom edges of
    /// maxViewport. Example: width 1280, start X 0.75 and end X 1.5 give X 960 and width 960, which
    /// is cut to 1280 - 960 = 320. A start past the edge gives zero size at the edge.
    /// </summary>
    public Viewport GetBoundedViewport(Viewport maxViewport)
    {
      int newX = maxViewport.X + (int)(maxViewport.Width * m_start.X);
      int newY = maxViewport.Y + (int)(maxViewport.Height * m_start.Y);
      int newWidth = (int)(maxViewport.Width *  (m_end.X - m_start.X));
      int newHeight = (int)(maxViewport.Height *   (m_end.Y - m_start.Y));
      if (newX > maxViewport.Bounds.Right)
      {
        newX = maxViewport.Bounds.Right;
        newWidth = 0;
      }
      else if (newX + newWidth > maxViewport.Bounds.Right)
        newWidth = maxViewport.Bounds.Right - newX;
      if (newY > maxViewport.Bounds.Bottom)
      {
        newY = maxViewport.Bounds.Bottom;
        newHeight = 0;
      }
      else if (newY + newHeight > maxViewport.Bounds.Bottom)
        newHeight = maxViewport.Bounds.Bottom - newY;
      return new Viewport(newX, newY, newWidth, newHeight);
    }   
    

    /// <summary>
    /// A ratio of fractions, not of pixels. The full rectangle gives 1 on a 1280x720 viewport, so
    /// multiply by the viewport's own ratio to get the on-screen value. Equal top and bottom give a
    /// float division by zero, which yields infinity or NaN.
    /// </summary>
    public float AspectRatio
    {
      get { return (m_end.X - m_start.X) / (m_end.Y - m_start.Y); }
    }

  }
}
