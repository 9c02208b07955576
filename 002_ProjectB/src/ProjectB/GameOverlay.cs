/*
 * Builds and runs a full-screen overlay scenario with three panels: a badge grid with details for
 * the selected badge, a choice between two play modes, and stat text columns filled from world
 * metrics. The constructor creates every sprite and text object up front and files them into
 * per-mode lists. Draw pushes the shared list plus the lists of the current mode. SwitchModeStart
 * rebuilds the badge lists and stat text, the Update* methods move selections and rewrite sprite
 * textures, tints, scales and text in place, and SwitchModeEnd releases the badge lists. Update
 * checks the exit buttons and then sets the mode back to Stats on each frame.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Text;

namespace ProjectB
{
    public class GameOverlay : Scenario
    {
        /// <summary>
        /// The values index m_screenSprites and m_screenText, and All plus one gives the array
        /// length of 4; the All list holds items drawn in every mode.
        /// </summary>
        private enum Mode
        {
            Badges = 0,
            PlayModes = 1,
            Stats = 2,
            All = 3
        }

        /// <summary>
        /// Which play-mode icon is highlighted; UpdatePlayMode maps Conductor to the Game scene and
        /// Build to the WorldBuilder scene.
        /// </summary>
        private enum SelectPlayMode
        {
            Conductor = 0,
            Build = 1
        }

        private const Button ButtonActivate = Button.A;
        private const Button ButtonDeactivate = Button.B;

        private World World;

        /// <summary>
        /// Selects which per-mode lists Draw pushes; SwitchModeStart sets PlayModes and Update sets
        /// Stats again on each frame.
        /// </summary>
        private Mode m_mode = Mode.Stats;

        // if true owner should drive input via MoveTabSelect() - so there is only one input driver
        private bool m_tabSelect = false;

        // draw after world draw
        List<ScreenSprite>[] m_screenSprites; // badges, playmode, stats, all
        // list may be culled on update for one mode, continue to write last text else it's cleared by string builder
        List<ScreenText>[] m_screenText;      // badges, playmode, stats, all
        /// <summary>
        /// Counts from 0 to just past 2 seconds in Update and then restarts; UpdateBadgeDisplay
        /// turns it into a blink for recently earned badges.
        /// </summary>
        float m_blinkTime = 0.0f;

        #region Stats
        /// <summary>
        /// Shared by the badge and play-mode backgrounds, which differ only in texture.
        /// </summary>
        readonly Vector2 BackgroundPosition = new Vector2(0.1f, 0.2f);
        readonly Vector2 BackgroundScale = new Vector2(0.8f, 0.7f);
        Color DefaultTextColor = new Color(1.0f, .9f, .5f, 1.0f);

        readonly Vector2 TabScale = new Vector2(0.099f, 0.1f);        
        /// <summary>
        /// Only the first entry is read, to place the tab selection outline in the constructor.
        /// </summary>
        readonly Vector2[] TabPositions = new Vector2[4]{
            new Vector2(0.1f, 0.1f),
            new Vector2(0.2f, 0.1f),
            new Vector2(0.3f, 0.1f),
            new Vector2(0.4f, 0.1f)
        };
        readonly Vector2 TabUnselectedScale = new Vector2(0.099f, 0.075f);
        readonly Vector2[] TabUnselectedPositions = new Vector2[4]{
            new Vector2(0.1f, 0.125f),
            new Vector2(0.2f, 0.125f),
            new Vector2(0.3f, 0.125f),
            new Vector2(0.4f, 0.125f)
        };

        /// <summary>
        /// UpdateStatText writes the labels to column 1 and the values to column 2; columns 3 and 4
        /// only receive blank lines there.
        /// </summary>
        ScreenText m_textCol_1;
        ScreenText m_textCol_2;
        ScreenText m_textCol_3;
        ScreenText m_textCol_4;
        #endregion

        #region Badges
        /// <summary>
        /// Points at the outline that belongs to the current selection: the tab outline from the
        /// constructor, then the badge or play-mode outline once UpdateBadgeMode or UpdatePlayMode
        /// runs.
        /// </summary>
        ScreenSprite m_selectionOutline;
        ScreenSprite m_tabSelectionOutline;
        ScreenSprite m_tabPlayMode;
        ScreenSprite m_tabTrain;
        ScreenSprite m_tabBadges;

        #region Play Mode
        SelectPlayMode m_playModeSelection = SelectPlayMode.Conductor;
        ScreenSprite m_playModeSelectionOutline;

        readonly Vector2 PlayModeIconScale = new Vector2(0.15f, 0.26666667f);
        readonly Vector2 PlayModePositionBuilder = new Vector2(0.15f, 0.4f);
        readonly Vector2 PlayModePositionConductor = new Vector2(0.31f, 0.4f);
        #endregion

        #region Badges
        /// <summary>
        /// Shown as the large icon when the selected badge is unearned, in place of that badge's
        /// own icon.
        /// </summary>
        readonly Handle<Texture2D> BadgeUnknownIcon = new Handle<Texture2D>("ui_go_aw_ico_unknown");

        readonly Vector2 BadgeIconScale = new Vector2(0.05625f, 0.1f);
        /// <summary>
        /// Sets both the number of grid columns and the number of visible rows, so the grid holds 5
        /// x 5 sprites and a logical index steps by 5 per row.
        /// </summary>
        const int BadgeRowCount = 5;
        ScreenSprite m_badgeSelectOutline;
        ScreenSprite m_badgeSelectedIcon;
        int m_badgeSelectedRow; // counted one based on table rows
        int m_badgeSelectedColumn; // counted one based
        int m_badgeSelectedIndex; // combined row and column as an index, not row as count of earned badge + visual positions in table and top badge display
        int m_badgeRowVisibleStart; // top visible row

        /// <summary>
        /// Rows needed for all badges, rounded up; it is 0 when there are no badges.
        /// </summary>
        int m_badgeRowCount;
        /// <summary>
        /// Number of badges in the last row, from 1 to 5; it is set to 5 when the count divides
        /// evenly or is zero.
        /// </summary>
        int m_badgeBottomColumns;
        /// <summary>
        /// The constructor fills this as [column, row], with row 0 at the smallest Y and each later
        /// row 0.11 further down.
        /// </summary>
        Vector2[,] BadgePositions; // vertical then horizontal, bottom left
        /// <summary>
        /// Earned badges come first in the logical order and unearned ones follow; both lists keep
        /// the order of the trigger list.
        /// </summary>
        List<Trigger> m_badgesEarned;
        List<Trigger> m_badgesUnearned;
        /// <summary>
        /// One sprite per visible cell; UpdateBadgeDisplay reuses these sprites as the view scrolls
        /// by swapping their texture, tint and scale.
        /// </summary>
        ScreenSprite[,] m_badgeSprites;
        ScreenText m_badgeTextName; // right of selected icon
        ScreenText m_badgeTextDescription1; // underneath selected icon
        ScreenText m_badgeTextDescription2;
        ScreenText m_badgeTextEarnDate; // under description
        /// <summary>
        /// Seconds that Up has been held while the selection is on the top row; once this passes
        /// 0.3, focus moves to the tabs.
        /// </summary>
        float m_badgeTimeAtEdgeUp = 0.0f;
        #endregion

        #endregion Badges

        public GameOverlay(GameManager game, World world)
            : base(game)
        {
            // One list per Mode value, All included, so each array holds 4 lists.
            m_screenSprites = new List<ScreenSprite>[(int)Mode.All + 1];
            for (int i = 0; i < (int)Mode.All + 1; i++)
                m_screenSprites[i] = new List<ScreenSprite>(10);

            m_screenText = new List<ScreenText>[(int)Mode.All + 1];
            for (int i = 0; i < (int)Mode.All + 1; i++)
                m_screenText[i] = new List<ScreenText>(4);

            this.World = world;


            // ---- programmatically build the screen overlay ----
            Handle<Texture2D> texHandle = new Handle<Texture2D>("ui_go_aw_bg");
            // Background of the badge panel; the play-mode panel gets its own texture at the same
            // place and scale.
            ScreenSprite background = new ScreenSprite(texHandle, BackgroundPosition, BackgroundScale, 0.51f);
            m_screenSprites[(int)Mode.Badges].Add(background);


            texHandle = new Handle<Texture2D>("ui_go_md_bg");
            background = new ScreenSprite(texHandle, BackgroundPosition, BackgroundScale, 0.51f);
            m_screenSprites[(int)Mode.PlayModes].Add(background);

            texHandle = new Handle<Texture2D>("ui_go_tab_select");
            m_tabSelectionOutline = new ScreenSprite(texHandle, TabPositions[0], TabScale);
            m_tabSelectionOutline.Depth = 0.24f;
            // The tab outline is the current selection until one of the mode updates replaces it.
            m_selectionOutline = m_tabSelectionOutline;

            texHandle = new Handle<Texture2D>("ui_vignette_black");
            ScreenSprite vignette = new ScreenSprite(texHandle);
            vignette.Tint = new Color(0.0f, 0.0f, 0.0f, 0.5f);
            vignette.Depth = 1.0f;

            // Because the vignette is filed under All, Draw pushes this half-transparent black
            // layer in every mode.
            m_screenSprites[(int)Mode.All].Add(vignette);


            #region Play Mode
            texHandle = new Handle<Texture2D>("ui_go_md_bldr");
            // The Builder icon sits on the left at X 0.15 and the Conductor icon on the right at X
            // 0.31, matching PadL selecting Build and PadR selecting Conductor in UpdatePlayMode.
            ScreenSprite sel = new ScreenSprite(texHandle, PlayModePositionBuilder, PlayModeIconScale, 0.5f);
            m_screenSprites[(int)Mode.PlayModes].Add(sel);

            texHandle = new Handle<Texture2D>("ui_go_md_cndctr");
            sel = new ScreenSprite(texHandle, PlayModePositionConductor, PlayModeIconScale, 0.501f);
            m_screenSprites[(int)Mode.PlayModes].Add(sel);

            texHandle = new Handle<Texture2D>("ui_go_md_select");
            // Placed at the origin here; UpdatePlayMode moves it onto the selected icon on each
            // call.
            m_playModeSelectionOutline = new ScreenSprite(texHandle, new Vector2(0.0f, 0.0f), PlayModeIconScale);
            m_playModeSelectionOutline.Depth = 0.25f;

            m_playModeSelection = SelectPlayMode.Conductor;
            #endregion


            #region Stats
            Vector2 startPos = new Vector2(0.55f, 0.25f);
            Vector2 textSize = new Vector2(0.19f, 0.5f);
            Handle<SpriteFont> textFont = new Handle<SpriteFont>("fnt_teen_small");
            ScreenText text = new ScreenText(textFont, startPos, textSize);
            // Reserves room so that rewriting the stat text usually fits in the existing buffer.
            text.Text.Capacity = 1000;
            m_screenText[(int)Mode.Stats].Add(text);
            m_textCol_1 = text;

            // second column, to the right of the first
            text = new ScreenText(textFont, startPos + new Vector2(0.2f, 0.0f), textSize); 
            text.Text.Capacity = 1000;
            m_screenText[(int)Mode.Stats].Add(text);
            m_textCol_2 = text;

            // third column, in the same place as the first; UpdatePlayMode shows columns 1-2 or 3-4, one pair at a time
            text = new ScreenText(textFont, startPos, textSize);
            text.Text.Capacity = 1000;
            m_screenText[(int)Mode.Stats].Add(text);
            m_textCol_3 = text;

            // fourth column, in the same place as the second
            text = new ScreenText(textFont, startPos + new Vector2(0.2f, 0.0f), textSize); 
            text.Text.Capacity = 1000;
            m_screenText[(int)Mode.Stats].Add(text);
            m_textCol_4 = text;
            #endregion


            #region Badges

            // Both arrays are indexed [column, row] for the 5 x 5 visible cells.
            BadgePositions = new Vector2[BadgeRowCount, BadgeRowCount];
            m_badgeSprites = new ScreenSprite[BadgeRowCount, BadgeRowCount];

            Handle<Texture2D> iconTexture;
            ScreenSprite icon;

            float startPosX = 0.0f;
            // Cells are spaced at 1.1 times the icon size; for example, column 1, row 2 sits at
            // (0.125 + 0.061875, 0.35 + 0.22) = (0.186875, 0.57).
            for (int x = 0; x < BadgeRowCount; x++)
            {
                float startPosY = 0.0f;
                for (int y = 0; y < BadgeRowCount; y++)
                {
                    iconTexture = new Handle<Texture2D>("ui_bldr_longsign");
                    Vector2 pos = new Vector2(0.125f + startPosX, 0.35f + startPosY);
                    BadgePositions[x, y] = pos;
                    icon = new ScreenSprite(iconTexture, pos, BadgeIconScale, 0.5f);
                    m_badgeSprites[x, y] = icon;
                    m_screenSprites[(int)Mode.Badges].Add(icon);
                    startPosY += BadgeIconScale.Y * 1.1f;
                }
                startPosX += BadgeIconScale.X * 1.1f;
            }


            // The large icon of the selected badge sits to the right of the grid, and the name,
            // date and description texts are laid out relative to it.
            Vector2 selectedIconPos = new Vector2(0.5f, 0.3f);
            ScreenSprite selectedIcon = new ScreenSprite(BadgeUnknownIcon, selectedIconPos, BadgeIconScale);
            selectedIcon.Depth = 0.25f;
            m_badgeSelectedIcon = selectedIcon;
            m_screenSprites[(int)Mode.Badges].Add(selectedIcon);


            // text name right of icon
            Vector2 textNameSpan = new Vector2(0.3f, 0.08f);
            textFont = new Handle<SpriteFont>("fnt_teen");
            // The name text starts just right of the icon, at (0.5 + 0.01 + 0.05625, 0.3 + 0.01) =
            // (0.56625, 0.31).
            ScreenText textName = new ScreenText(textFont, selectedIconPos + new Vector2(0.01f + BadgeIconScale.X, 0.01f), textNameSpan);
            textName.Text.Capacity = 256;
            m_screenText[(int)Mode.Badges].Add(textName);
            m_badgeTextName = textName;


            // 1: earn date
            // 2: description 1
            textNameSpan = new Vector2(0.3f, 0.06f);
            // The texts below the icon start 0.11 under its top: the date at Y 0.41 with half the
            // span, then the description lines at Y 0.48 and 0.54.
            Vector2 underneathOffset = new Vector2(0.0f, BadgeIconScale.Y + 0.01f);

            ScreenText textEarnDate = new ScreenText(textFont, selectedIconPos + underneathOffset, textNameSpan * 0.5f);
            textEarnDate.Text.Capacity = 256;
            textEarnDate.Tint = DefaultTextColor;
            m_badgeTextEarnDate = textEarnDate;
            m_screenText[(int)Mode.Badges].Add(textEarnDate);

            underneathOffset += new Vector2(0.0f, 0.07f);
            ScreenText textDescription1 = new ScreenText(textFont, selectedIconPos + underneathOffset, textNameSpan);
            textDescription1.Text.Capacity = 256;
            m_screenText[(int)Mode.Badges].Add(textDescription1);
            m_badgeTextDescription1 = textDescription1;

            underneathOffset += new Vector2(0.0f, 0.06f);
            ScreenText textDescription2 = new ScreenText(textFont, selectedIconPos + underneathOffset, textNameSpan);
            textDescription2.Text.Capacity = 256;
            m_screenText[(int)Mode.Badges].Add(textDescription2);
            m_badgeTextDescription2 = textDescription2;


            // UpdateBadgeLayoutData refills these lists and SwitchModeEnd empties them.
            m_badgesEarned = new List<Trigger>(100);
            m_badgesUnearned = new List<Trigger>(100);


            texHandle = new Handle<Texture2D>("ui_go_aw_select");
            // Placed at the origin here; UpdateBadgeMode moves it onto the selected cell.
            m_badgeSelectOutline = new ScreenSprite(texHandle, new Vector2(0.0f, 0.0f), BadgeIconScale);
            m_badgeSelectOutline.Depth = 0.25f;
            #endregion

        }
        /// <summary>
        /// Advances the blink timer, closes the overlay when any of the listed buttons is used, and
        /// then forces the Stats mode.
        /// </summary>
        public override void Update(RunTime runTime)
        {
            #region Mode Visual Feedback
            m_blinkTime += runTime.FrameTime;
            // Resets once the timer passes 2 s, so it runs from about 0 to 2 and starts again.
            if (m_blinkTime > 2.0f)
                m_blinkTime = 0.0f;
            #endregion

            // in a state where it is ok to exit to no overlay
            // limit time for slow button find - also block from games/updates that use presses
            if (Game.Controller.UseButton(Button.Back, 0.5f, true)
                || Game.Controller.UseButton(Button.B, 0.25f, true)
                || Game.Controller.UseButton(Button.MouseLB, 0.5f, true)
                || Game.Controller.UseButton(Button.MouseMB, 0.5f, true)
                || Game.Controller.UseButton(Button.MouseRB, 0.5f, true)
                || Game.Controller.UseButton(Button.A, 0.5f, true))
            {
                Game.Scenarios.DeactivateOverlay(runTime);
            }

            // This runs on each frame after the exit check, so any Draw after an Update shows the
            // vignette and the Stats text, whatever mode SwitchModeStart chose.
            m_mode = Mode.Stats;
        }

        /// <summary>
        /// Splits the triggers into earned and unearned lists, works out the grid size, and resets
        /// the selection to the first cell.
        /// </summary>
        public void UpdateBadgeLayoutData(TriggerManager badges)
        {
            List<Trigger> badgeList = badges.TriggerList;
            int badgeCount = badgeList.Count;

            m_badgesEarned.Clear();
            m_badgesUnearned.Clear();
            for (int i = 0; i < badgeCount; i++)
            {
                if (badgeList[i].Earned)
                    m_badgesEarned.Add(badgeList[i]);
                else
                    m_badgesUnearned.Add(badgeList[i]);
            }

            // Ceiling division by 5 that keeps the remainder: 12 badges give 2 full rows and 2
            // left over, so 3 rows with 2 badges in the last one; 10 badges give 2 rows with a
            // full last row of 5.
            int rowCount = (badgeCount) / (BadgeRowCount);
            int bottomColumns = badgeCount - rowCount * BadgeRowCount;
            if (bottomColumns > 0)
                rowCount++;
            else
                bottomColumns = BadgeRowCount;
            m_badgeBottomColumns = bottomColumns;

            m_badgeRowCount = rowCount;
            // The selection goes back to row 1, column 1 with the view at the top, so it cannot
            // point past a grid that has become smaller.
            m_badgeSelectedRow = 1;
            m_badgeSelectedColumn = 1;
            m_badgeRowVisibleStart = 1;
        }

        /// <summary>
        /// Moves the badge selection with the pad, taking one direction per call in the order Up,
        /// Down, Right, Left. It then recomputes the logical index, the scroll start and the
        /// outline position.
        /// </summary>
        public void UpdateBadgeMode(RunTime runTime)
        {
            // B hands input back to the tab row through m_tabSelect; it does not stop the pad
            // handling below.
            if (Game.Controller.UseButton(Button.B, 0.2f))
                m_tabSelect = true;

            // On the first row Up is not consumed here, so Down, Right or Left can still be taken
            // in the same call.
            if (m_badgeSelectedRow > 1 && Game.Controller.UseDirectional(Button.PadU, 0.2f))
            {
                m_badgeSelectedRow--;
            }
            else if (Game.Controller.UseDirectional(Button.PadD, 0.2f))
            {
                if (m_badgeSelectedRow < m_badgeRowCount)
                    m_badgeSelectedRow++;

                // Moving onto a shorter last row pulls the column back inside it; with 12 badges,
                // column 4 on row 2 becomes column 2 on row 3.
                if (m_badgeRowCount == m_badgeSelectedRow && m_badgeBottomColumns < m_badgeSelectedColumn)
                {
                    m_badgeSelectedColumn = m_badgeBottomColumns;
                }
            }
            else if (Game.Controller.UseDirectional(Button.PadR, 0.2f))
            {
                int potentialColumn = m_badgeSelectedColumn + 1;
                // Right wraps to column 1 when it passes the last filled column of the bottom row,
                // or column 5 on any other row.
                if ((m_badgeRowCount == m_badgeSelectedRow && m_badgeBottomColumns < potentialColumn) || potentialColumn > BadgeRowCount)
                    potentialColumn = 1;

                m_badgeSelectedColumn = potentialColumn;
            }
            else if (Game.Controller.UseDirectional(Button.PadL, 0.2f))
            {
                int potentialColumn = m_badgeSelectedColumn - 1;
                // Left from column 1 wraps to the last filled column: m_badgeBottomColumns on the
                // bottom row, otherwise 5.
                if (potentialColumn < 1)
                {
                    if (m_badgeRowCount == m_badgeSelectedRow)
                        potentialColumn = m_badgeBottomColumns;
                    else
                        potentialColumn = BadgeRowCount;
                }
                m_badgeSelectedColumn = potentialColumn;
            }

            // Holding Up on the top row adds up time across frames; once it passes 0.3 s, focus
            // moves to the tabs and the selection resets to the first cell.
            if (Game.Controller.DirectionalPressed(Button.PadU) && m_badgeSelectedRow == 1)
            {
                float newTime = m_badgeTimeAtEdgeUp + runTime.FrameTime;
                m_badgeTimeAtEdgeUp = newTime;
                if (newTime > 0.3f)
                {
                    m_tabSelect = true;
                    m_badgeSelectedColumn = 1;
                    m_badgeSelectedRow = 1;
                    m_badgeSelectedIndex = 0;
                }
            }
            else
            {
                m_badgeTimeAtEdgeUp = 0.0f;
            }

            // Row-major index into the earned-then-unearned order; for example, row 3, column 2
            // gives 1 + 2 * 5 = 11.
            m_badgeSelectedIndex = (m_badgeSelectedColumn - 1) + ((m_badgeSelectedRow - 1) * BadgeRowCount);

            // Scrolls so that the selected row sits third from the top once it is past row 2; for
            // example, row 6 shows rows 4 to 8.
            int rowVisibleStart = m_badgeSelectedRow-2;
            if (rowVisibleStart < 1)
                rowVisibleStart = 1;

            m_badgeRowVisibleStart = rowVisibleStart;
            m_selectionOutline = m_badgeSelectOutline;

            // Converts the one-based selection to grid cells; under the scroll rule above, the row
            // offset is always 0, 1 or 2.
            int arrayStorageY = m_badgeSelectedRow - rowVisibleStart;
            int arrayStorageX = m_badgeSelectedColumn - 1;
            m_badgeSelectOutline.Position = BadgePositions[arrayStorageX, arrayStorageY];
            m_badgeSelectOutline.Scale = BadgeIconScale;
        }

        /// <summary>
        /// Refreshes the 5 x 5 grid from the scroll start and fills the detail texts for
        /// m_badgeSelectedIndex. With no badges it clears the name and description texts and hides
        /// every cell.
        /// </summary>
        public void UpdateBadgeDisplay()
        {
            int totalCount = m_badgesEarned.Count + m_badgesUnearned.Count;
            int earnedCount = m_badgesEarned.Count;

            DateTime now = DateTime.Now;

            if (totalCount > 0)
            {
                // First logical badge in the visible window; when the view starts at row 3, the
                // top-left cell shows badge 10.
                int logicalIndex = (m_badgeRowVisibleStart-1) * BadgeRowCount;
                for (int y=0; y < BadgeRowCount; y++)
                {
                    // x steps across the columns inside each row, which matches the row-major
                    // order of m_badgeSelectedIndex.
                    for (int x=0; x < BadgeRowCount; x++)
                    {
                        // Cells past the last badge are hidden by giving them zero scale, not by
                        // removing them from the sprite list.
                        if (logicalIndex >= totalCount)
                            m_badgeSprites[x, y].Scale = new Vector2(0.0f, 0.0f); // no sprite, just set scale small
                        else if (logicalIndex < earnedCount)
                        {
                            m_badgeSprites[x, y].Texture = m_badgesEarned[logicalIndex].Icon;

                            // A badge blinks only when its age is positive and under 120 seconds.
                            float earnedTime = (float)now.Subtract(m_badgesEarned[logicalIndex].DateTimeEarned).TotalSeconds;
                            if (earnedTime < 120.0f && earnedTime > 0)
                            {
                                // |blinkTime - 1| falls from 1 to 0 over the first second and
                                // rises back over the next, so the tint swings from white to light
                                // green and back every 2 s.
                                float blinkAmount = m_blinkTime - 1.0f;
                                if (blinkAmount < 0)
                                    blinkAmount = -blinkAmount;
                                m_badgeSprites[x, y].Tint = Color.Lerp(new Color(0.5f, 1.0f, 0.5f, 1.0f), Color.White, blinkAmount);
                            }
                            else
                                m_badgeSprites[x, y].Tint = Color.White;
                        }
                        else
                        {
                            // Unearned badges follow the earned ones, so their list index is the
                            // logical index minus earnedCount.
                            int unearnedIndex = logicalIndex - earnedCount;
                            m_badgeSprites[x, y].Texture = m_badgesUnearned[unearnedIndex].Icon;
                            m_badgeSprites[x, y].Tint = Color.Gray;
                        }

                        // Restores the scale of filled cells, which undoes an earlier hide when
                        // the view scrolls back.
                        if (logicalIndex < totalCount)
                            m_badgeSprites[x, y].Scale = BadgeIconScale;

                        logicalIndex++;
                    }
                }


                // Maps the selected index into one of the two lists in the same way the grid does.
                int selected = m_badgeSelectedIndex;
                bool isEarnedList = false;
                List<Trigger> selectedSource;
                if (selected < earnedCount)
                {
                    isEarnedList = true;
                    selectedSource = m_badgesEarned;
                }
                else
                {
                    selected -= earnedCount;
                    selectedSource = m_badgesUnearned;
                }

                // Setting Length to 0 lets the reused builders be overwritten in place.
                m_badgeTextName.Text.Length = 0;
                m_badgeTextName.Text.Append(Game.Strings.Get(selectedSource[selected].Name));

                m_badgeTextDescription1.Text.Length = 0;
                m_badgeTextDescription2.Text.Length = 0;
                if (isEarnedList)
                {
                    m_badgeTextName.Tint = DefaultTextColor;
                    m_badgeTextDescription1.Tint = DefaultTextColor;
                    m_badgeTextDescription2.Tint = DefaultTextColor;

                    m_badgeSelectedIcon.Texture = selectedSource[selected].Icon;
                }
                else
                {
                    m_badgeTextName.Tint = Color.LightGray;
                    m_badgeTextDescription1.Tint = Color.LightGray;
                    m_badgeTextDescription2.Tint = Color.LightGray;

                    // For an unearned badge the large slot shows the unknown icon, while the grid
                    // still shows the badge's own icon in gray.
                    m_badgeSelectedIcon.Texture = BadgeUnknownIcon;
                }


                #region Earned date
                m_badgeTextEarnDate.Text.Length = 0;
                if (isEarnedList)
                {
                    TimeSpan sinceEarn = DateTime.Now.Subtract(selectedSource[selected].DateTimeEarned);

                    // The largest unit wins. A badge 1 day 5 hours old has Days 1, which is not
                    // above 1, so it falls through to TotalHours 29 and reads "Earned 29 hours
                    // ago."; 90 minutes gives hours 1 and reads "Earned 90 minutes ago."; an age
                    // under 3 minutes reads "A new badge!".
                    int daysPassed = sinceEarn.Days;
                    if (daysPassed > 1)
                    {
                        m_badgeTextEarnDate.Text.Append("Earned ");
                        m_badgeTextEarnDate.Text.Append(daysPassed);
                        m_badgeTextEarnDate.Text.Append(" days ago.");
                    }
                    else
                    {
                        int hoursPassed = (int)sinceEarn.TotalHours;
                        if (hoursPassed > 1)
                        {
                            m_badgeTextEarnDate.Text.Append("Earned ");
                            m_badgeTextEarnDate.Text.Append(hoursPassed);
                            m_badgeTextEarnDate.Text.Append(" hours ago.");
                        }
                        else
                        {
                            int minutesPassed = (int)sinceEarn.TotalMinutes;
                            if (minutesPassed > 2)
                            {
                                m_badgeTextEarnDate.Text.Append("Earned ");
                                m_badgeTextEarnDate.Text.Append(minutesPassed);
                                m_badgeTextEarnDate.Text.Append(" minutes ago.");
                            }
                            else
                            {
                                m_badgeTextEarnDate.Text.Append("A new badge!");
                            }
                        }
                    }


                }
                #endregion


                #region Badge description
                string description = Game.Strings.Get(selectedSource[selected].Description);
                int descriptionLength = description.Length;

                if (descriptionLength > 25)
                {
                    int takeFromDescription1 = 25;
                    
                    
                    // go backwards until space or end reached
                    for (int x = takeFromDescription1; x > 0; x--)
                    {
                        if (description[x] == ' ')
                        {
                            takeFromDescription1 = x + 1;
                            break;
                        }
                    }

                    m_badgeTextDescription1.Text.Append(description, 0, takeFromDescription1);
                    m_badgeTextDescription2.Text.Append(description, takeFromDescription1, descriptionLength - takeFromDescription1);
                }
                else
                {
                    m_badgeTextDescription1.Text.Append(description);
                }


                #endregion
            }
            else
            {
                m_badgeTextName.Text.Length = 0;
                m_badgeTextDescription1.Text.Length = 0;
                m_badgeTextDescription2.Text.Length = 0;

                for (int y=0; y < BadgeRowCount; y++)
                {
                    for (int x = 0; x < BadgeRowCount; x++)
                    {
                        m_badgeSprites[x, y].Scale = new Vector2(0.0f, 0.0f);
                    }
                }
            }
        }

        /// <summary>
        /// Handles one play-mode input per call, checked in the order A, B, Right, Left, Up. It
        /// then places the outline and picks which pair of stat columns is visible.
        /// </summary>
        public void UpdatePlayMode(RunTime runTime)
        {
            // player activate mode
            if (Game.Controller.UseButton(Button.A, 0.2f))
            {
                // as builder shown instead of game, it may be that having an inconsistent selection is ok
                if (m_playModeSelection == SelectPlayMode.Conductor)
                    Game.Scenarios.RequestScene(ScenarioManager.Scene.Game, runTime);
                else if (m_playModeSelection == SelectPlayMode.Build)
                    Game.Scenarios.RequestScene(ScenarioManager.Scene.WorldBuilder, runTime);
            }
            else if (Game.Controller.UseButton(Button.B, 0.2f))
            {
                Game.Scenarios.DeactivateOverlay(runTime);
            }
            else if (Game.Controller.UseDirectional(Button.PadR, 0.2f))
            {
                m_playModeSelection = SelectPlayMode.Conductor;
            }
            else if (Game.Controller.UseDirectional(Button.PadL, 0.2f))
            {
                m_playModeSelection = SelectPlayMode.Build;
            }
            else if (Game.Controller.UseDirectional(Button.PadU, 0.2f))
            {
                m_tabSelect = true;
            }

            m_selectionOutline = m_playModeSelectionOutline;
            // Build shows columns 1 and 2, the labels and values, and hides 3 and 4; Conductor
            // does the reverse and shows the columns that hold only blank lines.
            if (m_playModeSelection == SelectPlayMode.Build)
            {
                m_playModeSelectionOutline.Position = PlayModePositionBuilder;
                m_textCol_1.Cull = false;
                m_textCol_2.Cull = false;
                m_textCol_3.Cull = true;
                m_textCol_4.Cull = true;
            }
            else
            {
                m_playModeSelectionOutline.Position = PlayModePositionConductor;
                m_textCol_1.Cull = true;
                m_textCol_2.Cull = true;
                m_textCol_3.Cull = false;
                m_textCol_4.Cull = false;
            }

        }

        /// <summary>
        /// Rewrites all four stat columns: labels in column 1 and values in column 2, each padded
        /// to 8 lines, and columns 3 and 4 as 8 empty lines.
        /// </summary>
        private void UpdateStatText(World world)
        {
            StringBuilder col1 = m_textCol_1.Text;
            StringBuilder col2 = m_textCol_2.Text;
            StringBuilder col3 = m_textCol_3.Text;
            StringBuilder col4 = m_textCol_4.Text;

            col1.Length = 0;
            col2.Length = 0;
            col3.Length = 0;
            col4.Length = 0;

            int count = 0;

            col1.AppendLine("Time Played:");
            int secondsPlayed = ((int)world.MetricData.TimePlayed);
            // Whole minutes, then the leftover seconds: 125 seconds reads "2m5s".
            col2.AppendLine(secondsPlayed/60 + "m" + (secondsPlayed%60) + "s");
            count++;

            col1.AppendLine("Traveled:");
            // The cast binds to FlyMeters before the integer division, so 12345 becomes 123 and
            // then about 12.3, with " km" appended.
            col2.AppendLine(((int)world.MetricData.FlyMeters/100 * 0.1f) + " km");
            count++;

            col1.AppendLine("Gates Cleansed:");
            col2.AppendLine(world.Gates.CleansedCount + "/" + world.Gates.Gates.Count);
            count++;


            // Pads columns 1 and 2 to 8 lines in total; with the 3 rows above, that adds 5 empty
            // lines.
            for (int i=count; i < 8; i++)
            {
                col1.AppendLine("");
                col2.AppendLine("");
            }


            count = 0;
            for (int i = count; i < 8; i++)
            {
                col3.AppendLine("");
                col4.AppendLine("");
            }
        }

        /// <summary>
        /// While Tab is held the overlay is not drawn for that frame. Otherwise Draw pushes the
        /// shared All sprites, then the sprites and texts of the current mode, and flushes.
        /// </summary>
        public override void Draw(Renderer renderer, RunTime runTime)
        {
            if (!Game.Controller.KeyDown(Keys.Tab))
            {
                renderer.Push(m_screenSprites[(int)Mode.All]);
                renderer.Push(m_screenSprites[(int)m_mode]);
                renderer.Push(m_screenText[(int)m_mode]);
                renderer.FlushSprites();
            }
        }

        /// <summary>
        /// Prepares the overlay: it chooses the PlayModes lists, clears tab focus, rebuilds the
        /// badge data and stat text, and preselects the play mode that is not the current scene.
        /// With WorldBuilder it preselects Conductor, with Game it preselects Build, and any other
        /// scene keeps the last selection.
        /// </summary>
        public override void SwitchModeStart(RunTime runTime)
        {
            m_mode = Mode.PlayModes;
            m_tabSelect = false;
            m_badgeSelectedIndex = 0;
            UpdateBadgeLayoutData(Game.Scenarios.World.Triggers);
            UpdateStatText(Game.Scenarios.World); // from world metrics

            if (Game.Scenarios.CurrentScene == ScenarioManager.Scene.WorldBuilder)
                m_playModeSelection = SelectPlayMode.Conductor;
            else if (Game.Scenarios.CurrentScene == ScenarioManager.Scene.Game)
                m_playModeSelection = SelectPlayMode.Build;

            GC.Collect();
        }
        /// <summary>
        /// Empties both badge lists, dropping their trigger references, and forces a collection;
        /// UpdateBadgeLayoutData refills the lists on the next SwitchModeStart.
        /// </summary>
        public override void SwitchModeEnd(RunTime runTime)
        {
            // use for expensive calculation every frame, let go of them
            m_badgesEarned.Clear();
            m_badgesUnearned.Clear();
            GC.Collect();
        }
    }
}
