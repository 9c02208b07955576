/*
 * Keeps a queue of timed subtitles and shows the front one as two centered text lines. Named
 * dialogs are built once in the constructor as lists of subtitles, and AddSubtitle copies one list
 * onto the back of the queue, optionally clearing the queue first. Update counts down the front
 * entry by frame time and drops it when its time runs out. UpdateText then copies the new front
 * entry's lines and color into the two text objects, which Draw pushes to the renderer every
 * frame, whether they hold text or not.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace ProjectB
{
  public class CinematicsOverlay
  {
    /// <summary>
    /// One queued line pair. TimeLeft starts equal to Time and is counted down only while the entry
    /// is at the front of the queue. A null First or Second leaves that screen line empty.
    /// </summary>
    public struct Subtitle
    {
      public string First;
      public string Second;
      public float Time;
      public float TimeLeft;
      public Color Color;
      public Subtitle(string first, string second, float time, Color color)
      {
        First = first; Second = second; Time = time; Color = color; TimeLeft = time;
      }
    }
    private Color DefaultTextColor              = new Color(1.0f, 0.9f, 0.5f);

    private List<ScreenSprite>    m_screenSprites;
    private List<ScreenText>      m_screenText;
    private ScreenText            m_screenTextLine1;
    private ScreenText            m_screenTextLine2;
    private Deque<Subtitle>       m_subtitles;
    private Dictionary<Handle<string>, List<Subtitle>>   m_subtitleDialog;
    
    public CinematicsOverlay()
    {
      m_screenSprites = new List<ScreenSprite>(10);
      m_screenText = new List<ScreenText>(10);
      {
        Handle<SpriteFont> fntTeen = new Handle<SpriteFont>("fnt_teen");
        Vector2 lineSize = new Vector2(0.8f, 0.07f);
        Vector2 clipLocation = new Vector2(0.5f, 0.75f);
        // The second line sits one line height below the first, at Y 0.75 + 0.07 = 0.82, in the
        // same units as clipLocation.
        Vector2 lineStride = new Vector2(0.0f, lineSize.Y);

        ScreenText mainText = new ScreenText(fntTeen, clipLocation, lineSize);
        mainText.Alignment = ScreenText.Justification.Centered;
        mainText.Text.Length = 0;
        m_screenTextLine1 = mainText;
        m_screenText.Add(mainText);

        mainText = new ScreenText(fntTeen, clipLocation + lineStride, lineSize);
        mainText.Alignment = ScreenText.Justification.Centered;
        mainText.Text.Length = 0;
        m_screenTextLine2 = mainText;
        m_screenText.Add(mainText);
      }

      {
        m_subtitles = new Deque<Subtitle>(50);
        m_subtitleDialog = new Dictionary<Handle<string>,List<Subtitle>>(10);

        Color announcerColor    = new Color(0.1f, 1.0f, 0.1f);
        Color fritterColor      = new Color(1.0f, 0.5f, 0.1f);

        {
          List<Subtitle> dialogList = new List<Subtitle>(1);
          m_subtitleDialog.Add(new Handle<string>("sleeping"), dialogList);
          // Traced: ".", then "..", one second each, then "..." for 100000 seconds, which in
          // practice stays up until Reset or a clearing AddSubtitle replaces it.
          dialogList.Add(new Subtitle(".", null, 1, fritterColor));
          dialogList.Add(new Subtitle("..", null, 1, fritterColor));
          dialogList.Add(new Subtitle("...", null, 100000, fritterColor));
        }
        {
          List<Subtitle> dialogList = new List<Subtitle>(15);
          m_subtitleDialog.Add(new Handle<string>("intro"), dialogList);
          dialogList.Add(new Subtitle("ribbit...",  null, 1.0f, announcerColor));
          dialogList.Add(new Subtitle("tweet...", null, 2.0f, fritterColor));
          
        }
      }


    }

    public void Update(RunTime runTime)
    {
      int subtitleCount = m_subtitles.Count;
      if (subtitleCount > 0)
      {
        // Subtitle is a struct, so this is a copy. Changing its TimeLeft does not touch the queued
        // entry.
        Subtitle currentSubtitle = m_subtitles.PeekFront();
        float timeLeft = currentSubtitle.TimeLeft - runTime.FrameTime;
        if (timeLeft > 0)
        {
          currentSubtitle.TimeLeft = timeLeft;
          // Pop and push the updated copy back so the shorter TimeLeft is kept for the next frame.
          // Example: 1.0 s minus a 0.016 s frame leaves 0.984.
          m_subtitles.PopFront();
          m_subtitles.PushFront(currentSubtitle);
        }
        else
        {
          // Expired. Dropping it and refreshing the text shows the next entry at once, or blank
          // lines if the queue is now empty.
          m_subtitles.PopFront();
          UpdateText();
        }
      }

    }

    public void UpdateText()
    {
      // Clear both lines first, so an empty queue shows nothing and an entry with a null Second
      // does not keep the previous second line.
      m_screenTextLine1.Text.Length = 0;
      m_screenTextLine2.Text.Length = 0;
      if (m_subtitles.Count > 0)
      {
        Subtitle currentSubtitle = m_subtitles.PeekFront();
        m_screenTextLine1.Tint = currentSubtitle.Color;
        m_screenTextLine2.Tint = currentSubtitle.Color;
        if(currentSubtitle.First != null)
          m_screenTextLine1.Text.Append(currentSubtitle.First);
        if(currentSubtitle.Second != null)
          m_screenTextLine2.Text.Append(currentSubtitle.Second);
      }
    }

    public void Reset()
    {
      m_subtitles.Clear();
      m_screenTextLine1.Text.Length = 0;
      m_screenTextLine2.Text.Length = 0;
    }

    /// <summary>
    /// An unknown handle is ignored and leaves the queue untouched. Entries are pushed as struct
    /// copies, so the stored dialog lists keep their full times and a dialog can be queued again.
    /// </summary>
    public void AddSubtitle(Handle<string> dialogHandle, bool clearQueue)
    {      
      if (m_subtitleDialog.ContainsKey(dialogHandle))
      {
        if(clearQueue)
          m_subtitles.Clear();        
        List<Subtitle> dialog = m_subtitleDialog[dialogHandle];
        int count = dialog.Count;
        for (int a = 0; a < count; a++)
        {
          m_subtitles.PushBack(dialog[a]);
        }
        // When the queue was not cleared, the front entry is usually unchanged, so this only
        // re-applies the text already shown.
        UpdateText();
      }
    }

    public void Draw(Renderer renderer, RunTime runTime)
    {
      renderer.Push(m_screenText);
      renderer.FlushSprites();
    }
  }
}
