/*
 * Draws and animates the world-builder screen overlay for two editing modes, prop and terrain. The
 * constructor loads every sprite and text into per-mode lists indexed by BuildMode, with the All
 * slot holding items shown in either mode. Some sprites are also kept in cross-fade lists or in
 * fields that the update methods move or retint. SetMode records the outgoing and incoming modes
 * and restarts a transition of length AnimationTime, which Update drives through the trim, decor
 * and cross-fade methods while also turning the terrain palette toward its target angle. Draw
 * pushes the All lists, the current mode and, during a transition, the outgoing mode's sprites.
 */
using System.Collections.Generic;
using System.Text;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    public class WorldBuilderOverlay : Scenario
    {
        /// <summary>
        /// Prop and Terrain are the editing modes; All serves as the index of the shared lists, so
        /// per-mode arrays are sized All + 1, which is 3.
        /// </summary>
        public enum  BuildMode
        {
            Prop,
            Terrain,
            All,
        }

        /// <summary>
        /// Stored as int so they index the arrays directly; after SetMode m_buildMode is the
        /// incoming mode and m_buildModeLast the outgoing one.
        /// </summary>
        int m_buildMode;
        int m_buildModeLast;

        /// <summary>
        /// Draw pushes the All entry every frame and the mode entries chosen by the current and
        /// previous mode.
        /// </summary>
        List<ScreenSprite>[] m_screenSprites;
        List<ScreenText>[]   m_screenText;

        /// <summary>
        /// Two-element arrays with slots only for Prop and Terrain, so both mode fields must hold
        /// one of those two when the transition methods run.
        /// </summary>
        ScreenSprite[] m_spritesTrim;
        ScreenSprite[] m_spritesDecorLeft;
        ScreenSprite[] m_spritesDecorRight;
        
        private const float TrimDepth       = 0.5f; 
        /// <summary>
        /// The outgoing trim's depth differs by 0.001 from the incoming one so the two overlapping
        /// trims keep a fixed draw order while fading.
        /// </summary>
        private const float TrimDepthLast   = 0.501f;

        private const float TabDepth        = 0.25f;
        private const float TabDepthLast    = 0.24f;

        private const float DecorDepth      = 0.1f;
        private const float DecorDepthLast  = 0.11f;

        private const float PropSelectHeight    = 0.6f;
        private const float PropSelectBarLength = 0.3f;
        /// <summary>
        /// 0.3 * 0.3 = 0.09, so the selection mark travels from x 0.41 to 0.59.
        /// </summary>
        private const float PropSelectBarHalf   = PropSelectBarLength * 0.3f;
        private const float PropSelectMarkDepth = 0.49f;

        private const float FillBarHeightPos  = 0.675f;        
        private const float FillBarLength     = 0.300f;
        private const float FillBarWidth      = 0.050f;
        private const float FillCapLength     = 0.020f;

        private const float TextHeight        = 0.550f;

        private const float TerrainPaletteWidth = 0.133333334f;
        private const float TerrainBrushWidth   = 0.066666667f;
        
        //Transition Constants
        private const float AnimationTime       = 0.25f;
        /// <summary>
        /// Must stay 1 / AnimationTime; Update multiplies elapsed time by it to get the 0 to 1
        /// transition factor.
        /// </summary>
        private const float AnimationTimeInv    = 4.00f;

        Vector2 TrimPosition    = new Vector2(0.0f, 0.85f);
        Vector2 TrimScale       = new Vector2(1.0f, 0.15f);

        Vector2 TabPos          = new Vector2(0.3f, 1.0f - 0.31f);

        Vector2 DecorScale      = new Vector2(0.175f, 0.35f);

        Vector2 SideDecorLeftPos        = new Vector2(0.0f, 0.65f);
        Vector2 SideDecorLeftPosLast    = new Vector2(0.0f, 1.0f);

        Vector2 SideDecorRightPos       = new Vector2(1.0f - 0.175f, 0.65f);
        Vector2 SideDecorRightPosLast   = new Vector2(1.0f - 0.175f, 1.0f);

        Vector2 FaceButtonPosition = new Vector2(0.20f, 0.540f);
        Vector2 FaceButtonSize     = new Vector2(0.150f, 0.25f);
        
        Vector2 PropSelectBarPosition = new Vector2(0.5f, PropSelectHeight);
        Vector2 PropSelectBarScale    = new Vector2(PropSelectBarLength, PropSelectBarLength * 0.25f);
        
        Vector2 PropSelectMarkStart = new Vector2(0.5f - PropSelectBarHalf, PropSelectHeight);
        Vector2 PropSelectMarkEnd   = new Vector2(0.5f + PropSelectBarHalf, PropSelectHeight);
        Vector2 PropSelectMarkScale = new Vector2(PropSelectBarLength * 0.16666666f, PropSelectBarLength * 0.16666666f);

        Vector2 FillBarPosition  = new Vector2(0.5f, FillBarHeightPos);
        Vector2 FillBarScale     = new Vector2(FillBarLength, FillBarWidth);

        /// <summary>
        /// The fill square starts centred on the bar's left end (x 0.35) with zero width and ends
        /// centred at 0.5 at full width, so with its centred origin the left end stays put.
        /// </summary>
        Vector2 FillBarPositionStart = new Vector2(0.5f - FillBarLength * 0.5f, FillBarHeightPos);
        Vector2 FillBarPositionEnd   = new Vector2(0.5f, FillBarHeightPos);
        Vector2 FillBarScaleStart    = new Vector2(0, FillBarWidth);
        Vector2 FillBarScaleEnd      = new Vector2(FillBarLength, FillBarWidth);

        Vector2 FillCapScale         = new Vector2(FillCapLength, FillBarWidth);
        /// <summary>
        /// 0.36 and 0.64 are the bar ends 0.35 and 0.65 moved inward by half the 0.02 cap length.
        /// </summary>
        Vector2 FillCapPositionStart = new Vector2(0.35999998f, FillBarHeightPos);
        Vector2 FillCapPositionEnd   = new Vector2(0.64f, FillBarHeightPos);

        Vector2 TerrainPaletteScale    = new Vector2(0.075f, TerrainPaletteWidth);
        Vector2 TerrainPalettePosition = new Vector2(0.100f, 0.5f);

        Vector2 TerrainBrushScale    = new Vector2(0.075f, TerrainBrushWidth);
        Vector2 TerrainBrushPosition = new Vector2(0.125f, 0.48333332f);
        
        ScreenSprite   m_terrainPaletteSprite;

        float m_terrainPaletteRotation;
        float m_terrainPaletteRotationCurrent;
        /// <summary>
        /// Target angles for the palette; index 0 is also the starting angle, and
        /// UpdateTerrainPalette picks entries 0 to 3.
        /// </summary>
        readonly float[] TerrainPaletteRotations = new float[]
        {
             0.0f, //None (inactive)
             MathHelper.Pi * -0.5f,
             MathHelper.Pi * -1.0f,
             MathHelper.Pi * -1.5f,
             MathHelper.Pi * -2.0f,
        };

        readonly float[] TerrainPaletteRotations2 = new float[]
        {
             MathHelper.Pi * -2.0f, 
             MathHelper.Pi * -2.5f, 
             MathHelper.Pi * -1.0f, 
             MathHelper.Pi * -1.5f,
        };

        ScreenSprite m_propSelectMark;
        ScreenSprite m_fillBar;
        ScreenSprite m_fillCap;

        /// <summary>
        /// Sprites that fade together on a mode change: tabs, face buttons, prop slider and fill
        /// bar, terrain palette and brush. Each is also in m_screenSprites.
        /// </summary>
        List<ScreenSprite>[] m_spriteCrossFaders;

        ScreenText m_trackDistanceText;

        ScreenText m_textPropData;
        ScreenText m_textMapPos;
        ScreenText m_textMapElevation;

        /// <summary>
        /// m_animating is set by SetMode and cleared by Update once elapsed time passes
        /// AnimationTime.
        /// </summary>
        bool  m_animating;
        float m_interpolator;
        float m_animationTimePassed;

        public WorldBuilderOverlay(GameManager game, BuildMode mode)
            : base(game)
        {
            m_screenSprites   = new List<ScreenSprite>[(int)BuildMode.All + 1];
            m_screenText      = new List<ScreenText> [(int)BuildMode.All + 1];
            m_spriteCrossFaders = new List<ScreenSprite>[(int)BuildMode.All + 1];
            for (int i = 0; i <= (int)(BuildMode.All); ++i)
            {
                m_screenSprites[i] = new List<ScreenSprite>();
                m_screenText[i]    = new List<ScreenText>();
                m_spriteCrossFaders[i] = new List<ScreenSprite>();                
            }            

            m_spritesTrim      = new ScreenSprite[2];

            m_spritesDecorLeft  = new ScreenSprite[2];
            m_spritesDecorRight = new ScreenSprite[2];
                        
            //Create Trim
            m_buildMode     = (int)mode;
            m_buildModeLast = (int)mode;

            Handle<Texture2D> tab = new Handle<Texture2D>("ui_bldr_tab_prp");
            ScreenSprite tabSprite = new ScreenSprite(tab, TabPos);
            tabSprite.Scale = new Vector2(0.4f, 0.2f);
            tabSprite.Depth = TabDepth;
            // Tabs join the cross-fade lists as well as the draw lists so they fade with the mode
            // change.
            m_screenSprites[ (int)BuildMode.Prop ].Add(tabSprite);
            m_spriteCrossFaders[(int)BuildMode.Prop].Add(tabSprite);

            tab        = new Handle<Texture2D>("ui_bldr_tab_trn");
            tabSprite  = new ScreenSprite(tab, TabPos);
            tabSprite.Scale = new Vector2(0.4f, 0.2f);
            tabSprite.Depth = TabDepth;

            m_screenSprites[ (int)BuildMode.Terrain ].Add(tabSprite);
            m_spriteCrossFaders[(int)BuildMode.Terrain].Add(tabSprite);

            Handle<Texture2D> texture = new Handle<Texture2D>("ui_bldr_btm_prp");
            ScreenSprite sprite = new ScreenSprite(texture, TrimPosition, TrimScale, TrimDepth);

            m_spritesTrim[(int)BuildMode.Prop] = sprite;
            m_screenSprites[ (int)BuildMode.Prop ].Add(sprite);

            texture = new Handle<Texture2D>("ui_bldr_btm_trn");
            sprite = new ScreenSprite(texture, TrimPosition, TrimScale, TrimDepth);

            m_spritesTrim[(int)BuildMode.Terrain] = sprite;
            m_screenSprites[ (int)BuildMode.Terrain ].Add(sprite);

            Handle<Texture2D> decor = new Handle<Texture2D>("ui_bldr_side_prp");
            ScreenSprite decorSprite = new ScreenSprite(decor, SideDecorLeftPos, DecorScale, DecorDepth);
                        
            //Accessing "BuildMode.Prop" spritesLeft and spritesRight
            m_screenSprites[ (int)BuildMode.Prop ].Add(decorSprite);
            m_spritesDecorLeft[ (int)BuildMode.Prop ] = decorSprite;
                        
            decor = new Handle<Texture2D>("ui_bldr_side_prp_r");
            decorSprite = new ScreenSprite(decor, SideDecorRightPos, DecorScale, DecorDepth);
            m_screenSprites[ (int)BuildMode.Prop ].Add(decorSprite);
            m_spritesDecorRight[ (int)BuildMode.Prop ] = decorSprite;
            
            //Accessing "BuildMode.Terrain" spritesLeft and spritesRight
            decor = new Handle<Texture2D>("ui_bldr_side_trn");
            decorSprite = new ScreenSprite(decor, SideDecorLeftPos, DecorScale, DecorDepth);
            m_screenSprites[ (int)BuildMode.Terrain ].Add(decorSprite);
            m_spritesDecorLeft[ (int)BuildMode.Terrain ] = decorSprite;
                        
            decor = new Handle<Texture2D>("ui_bldr_side_trn_r");
            decorSprite = new ScreenSprite(decor, SideDecorRightPos, DecorScale, DecorDepth);
            m_screenSprites[ (int)BuildMode.Terrain ].Add(decorSprite);
            m_spritesDecorRight[ (int)BuildMode.Terrain ] = decorSprite;

            Handle<Texture2D> minimap = new Handle<Texture2D>("ui_bldr_minimap");
            ScreenSprite sideScreen = new ScreenSprite(minimap,
                                                        new Vector2(0.69f, 0.54f),
                                                        new Vector2(0.23f, 0.37f),
                                                        TrimDepth + 0.01f);

            // The minimap backdrop sits in the All list, so it draws in both modes and is never
            // faded.
            m_screenSprites[ (int)BuildMode.All ].Add(sideScreen);


            //Face buttons

            Handle<Texture2D> faceButton = new Handle<Texture2D>("ui_bldr_btn_fc_prp");
            ScreenSprite faceSprite = new ScreenSprite(faceButton, FaceButtonPosition, FaceButtonSize, TrimDepth + 0.01f);
            m_spriteCrossFaders[(int)BuildMode.Prop].Add(faceSprite);
            m_screenSprites[(int)BuildMode.Prop].Add(faceSprite);

            faceButton = new Handle<Texture2D>("ui_bldr_btn_fc_trn");
            faceSprite = new ScreenSprite(faceButton, FaceButtonPosition, FaceButtonSize, TrimDepth + 0.01f);
            m_spriteCrossFaders[(int)BuildMode.Terrain].Add(faceSprite);
            m_screenSprites[(int)BuildMode.Terrain].Add(faceSprite);

            //Prop Specific Items
            Handle<Texture2D> propSelector = new Handle<Texture2D>("ui_bldr_shldr_slider_bg");
            ScreenSprite propSprite = new ScreenSprite(propSelector, PropSelectBarPosition, PropSelectBarScale, TrimDepth + 0.01f);
            propSprite.Origin = new Vector2(0.5f, 0.5f);
            m_spriteCrossFaders[(int)BuildMode.Prop].Add(propSprite);
            m_screenSprites[(int)BuildMode.Prop].Add(propSprite);

            propSelector = new Handle<Texture2D>("ui_bldr_shldr_slider_arw");
            propSprite = new ScreenSprite(propSelector, PropSelectBarPosition, PropSelectMarkScale, TrimDepth + 0.01f);
            propSprite.Origin = new Vector2(0.5f, 0.5f);
            // Kept so UpdatePropSelectedPointer can slide it along the slider.
            m_propSelectMark = propSprite;
            m_spriteCrossFaders[(int)BuildMode.Prop].Add(propSprite);
            m_screenSprites[(int)BuildMode.Prop].Add(propSprite);

            //Terrain Specific Items
            Handle<Texture2D> terrainPalette = new Handle<Texture2D>("ui_terrain_palette");
            ScreenSprite terrainSprite = new ScreenSprite(terrainPalette, TerrainPalettePosition, TerrainPaletteScale, TrimDepth + 0.01f);
            terrainSprite.Origin = new Vector2(0.5f, 0.5f);
            m_spriteCrossFaders[(int)BuildMode.Terrain].Add(terrainSprite);
            m_screenSprites[(int)BuildMode.Terrain].Add(terrainSprite);
            // Kept so Update can set its rotation.
            m_terrainPaletteSprite = terrainSprite;

            terrainPalette = new Handle<Texture2D>("ui_terrain_brush");
            terrainSprite = new ScreenSprite(terrainPalette, TerrainBrushPosition, TerrainBrushScale, TrimDepth);
            m_spriteCrossFaders[(int)BuildMode.Terrain].Add(terrainSprite);
            m_screenSprites[(int)BuildMode.Terrain].Add(terrainSprite);            


            Handle<Texture2D> scaleBackground = new Handle<Texture2D>("ui_bldr_fill_bg");
            ScreenSprite scaleBar = new ScreenSprite(scaleBackground, FillBarPosition, FillBarScale, TrimDepth + 0.01f);
            scaleBar.Origin = new Vector2(0.5f, 0.5f);
            m_spriteCrossFaders[(int)BuildMode.Prop].Add(scaleBar);
            m_screenSprites[(int)BuildMode.Prop].Add(scaleBar);

            scaleBackground = new Handle<Texture2D>("ui_bldr_fill_frame");
            scaleBar = new ScreenSprite(scaleBackground, FillBarPosition, FillBarScale, PropSelectMarkDepth);
            scaleBar.Origin = new Vector2(0.5f, 0.5f);
            m_spriteCrossFaders[(int)BuildMode.Prop].Add(scaleBar);
            m_screenSprites[(int)BuildMode.Prop].Add(scaleBar);

            scaleBackground = new Handle<Texture2D>("ui_bldr_fill_square");
            // Starts at zero width; UpdateFillBar widens it.
            scaleBar = new ScreenSprite(scaleBackground, FillBarPositionStart, FillBarScaleStart, TrimDepth);
            scaleBar.Origin = new Vector2(0.5f, 0.5f);
            m_fillBar = scaleBar;
            m_spriteCrossFaders[(int)BuildMode.Prop].Add(scaleBar);
            m_screenSprites[(int)BuildMode.Prop].Add(scaleBar);

            scaleBackground = new Handle<Texture2D>("ui_bldr_fill_lead");
            scaleBar = new ScreenSprite(scaleBackground, FillCapPositionStart, FillCapScale, TrimDepth);
            scaleBar.Origin = new Vector2(0.5f, 0.5f);
            m_fillCap = scaleBar;
            m_spriteCrossFaders[(int)BuildMode.Prop].Add(scaleBar);
            m_screenSprites[(int)BuildMode.Prop].Add(scaleBar);
            
            //Create Text
            float textHeight    = FillBarWidth;
            Vector2 textPositionHeader = new Vector2(0.5f, TextHeight);
            // Text height reuses the fill bar width, 0.05.
            Vector2 textScaleBody   = new Vector2(0.25f, textHeight);
            Color   textColorHeader = new Color(0.95f, 0.95f, 0.95f, 0.9f);

            Handle<SpriteFont> font = new Handle<SpriteFont>("fnt_teen"); 
            ScreenText textProp     = new ScreenText(font, textPositionHeader);
            textProp.Alignment      = ScreenText.Justification.Centered;
            textProp.Tint           = textColorHeader;
            // The body scale doubled gives the prop text a scale of (0.5, 0.1).
            textProp.Scale          = textScaleBody * 2.0f;
            textProp.Text.Length    = 0;
            textProp.Text.EnsureCapacity(128);
            
            m_screenText[ (int)BuildMode.Prop ].Add(textProp);
            m_textPropData = textProp;

            ScreenText textMap  = new ScreenText(font);
            textMap.Tint        = textColorHeader;
            textMap.Scale       = new Vector2(0.15f, textHeight);
            textMap.Position    = new Vector2(0.80f, 0.855f);
            textMap.Alignment   = ScreenText.Justification.Centered;
            textMap.Depth       = DecorDepth;
            textMap.Text.Length = 0;
            textMap.Text.EnsureCapacity(20);
            // Position and elevation texts sit in the All list so both modes show them;
            // UpdatePositionText fills them.
            m_screenText[ (int)BuildMode.All ].Add(textMap);
            m_textMapPos = textMap;

            ScreenText textMapElevation  = new ScreenText(font);
            textMapElevation.Tint        = textColorHeader;
            textMapElevation.Scale       = new Vector2(0.15f, textHeight);
            textMapElevation.Position    = new Vector2(0.80f, 0.636f);
            textMapElevation.Alignment   = ScreenText.Justification.Centered;
            textMapElevation.Depth       = DecorDepth;
            textMapElevation.Text.Length = 0;
            textMapElevation.Text.EnsureCapacity(20);
            m_screenText[ (int)BuildMode.All ].Add(textMapElevation);
            m_textMapElevation = textMapElevation;


            // Starts idle at full interpolation with elapsed time already at AnimationTime, so no
            // transition runs until SetMode resets these.
            m_animating = false;
            m_interpolator = 1.0f;
            m_animationTimePassed = AnimationTime;
            m_terrainPaletteRotation = TerrainPaletteRotations[0];
            m_terrainPaletteRotationCurrent = TerrainPaletteRotations[0];
        }

        //Set the mode we are going to. If there is a transition between modes this is the "target" mode.
        public void SetMode(BuildMode mode)
        {
            // Requesting the mode already targeted changes nothing, leaving any running transition
            // alone.
            if (m_buildMode == (int)mode)
                return;
            // Called mid-transition, the previous target becomes the outgoing mode and the fade
            // restarts from 0, so the earlier outgoing mode's sprites stop being drawn at once.
            m_buildModeLast = m_buildMode;
            m_buildMode     = (int)mode;
            m_animating     = true;
            m_interpolator = 0.0f;
            m_animationTimePassed = 0.0f;
        }

        public override void SwitchModeStart(RunTime runTime)
        {
        }

        public override void SwitchModeEnd(RunTime runTime)
        {
           
        }

        public override void Update(RunTime runTime)
        {
            if (m_animating)
            {
                float interpolator = 1.0f;
                // The factor is taken before the frame time is added, so the first frame shows 0;
                // the frame after elapsed time passes AnimationTime applies 1 and ends the
                // transition. With frame time 0.1 the factors are 0, 0.4, 0.8, then 1.
                if (m_animationTimePassed <= AnimationTime)
                {
                    interpolator = m_animationTimePassed * AnimationTimeInv;
                    m_animationTimePassed += runTime.FrameTime;
                }
                else
                {
                    m_animating = false;
                }
               

                m_interpolator = interpolator;
                //Update the Trim
                UpdateTrimTransition(interpolator);

                //Update the Decorations
                UpdateDecorTransition(interpolator);

                //Update Face Icons
                UpdateCrossFadeIconTransition(interpolator);
            }     

            //Handle any rotation of the terrain palette.                
            if (m_terrainPaletteRotationCurrent != m_terrainPaletteRotation)
            {
                // Moves the palette halfway to the target each frame, independent of frame time;
                // when the angles differ by more than pi the midpoint is taken across the wrap so
                // it turns the short way.
                float delta = (m_terrainPaletteRotationCurrent - m_terrainPaletteRotation);
                float interpolant;
                if (delta > MathHelper.Pi)
                {
                    interpolant = (m_terrainPaletteRotation + m_terrainPaletteRotationCurrent - MathHelper.TwoPi) * 0.5f;
                }
                else
                {
                    if (delta < -MathHelper.Pi)
                    {
                        interpolant = (m_terrainPaletteRotation + m_terrainPaletteRotationCurrent + MathHelper.TwoPi) * 0.5f;
                    }
                    else
                    {
                        interpolant = (m_terrainPaletteRotation + m_terrainPaletteRotationCurrent) * 0.5f;
                    }
                }

                // Keeps the angle in (-2pi, 0], the range of the target table. From -3pi/2 toward
                // Rock (0): delta is -3pi/2, the midpoint is (0 - 3pi/2 + 2pi)/2 = pi/4, which
                // wraps to -7pi/4.
                if (interpolant > 0.0f)
                {
                    interpolant -= MathHelper.TwoPi;
                }
                else if( interpolant <= -MathHelper.TwoPi)
                {
                    interpolant += MathHelper.TwoPi;
                }

                m_terrainPaletteRotationCurrent = interpolant;


                // The sprite is drawn a quarter turn beyond the tracked angle.
                m_terrainPaletteSprite.Rotation = interpolant + MathHelper.PiOver2;
            }
        }

        /// <summary>
        /// The square's centre moves half as far as its width grows, and the lead cap follows; 0.5
        /// gives centre x 0.425, width 0.15 and cap x 0.5, the square's right end.
        /// </summary>
        public void UpdateFillBar(float interpolator)
        {
            m_fillBar.Position = Vector2.Lerp(FillBarPositionStart, FillBarPositionEnd, interpolator);
            m_fillBar.Scale    = Vector2.Lerp(FillBarScaleStart, FillBarScaleEnd, interpolator);

            m_fillCap.Position = Vector2.Lerp(FillCapPositionStart, FillCapPositionEnd, interpolator);
        }

        public void UpdateTrimTransition(float interpolator)
        {
            // The incoming trim's alpha is t and the outgoing one's 1 - t squared, so the old trim
            // stays mostly opaque until late: at t = 0.5 they are 0.5 and 0.75.
            m_spritesTrim[m_buildMode].Depth = TrimDepth;
            m_spritesTrim[m_buildMode].Tint  = new Color(1.0f, 1.0f, 1.0f, interpolator);


            interpolator *= interpolator;
            interpolator  = 1.0f - interpolator;
            m_spritesTrim[m_buildModeLast].Depth = TrimDepthLast;
            m_spritesTrim[m_buildModeLast].Tint  = new Color(1.0f, 1.0f, 1.0f, interpolator);
        }
        
        public void UpdateCrossFadeIconTransition(float interpolator)
        {
            // Outgoing sprites get (1 - t) squared and incoming ones 1 minus that, so the alphas
            // always add to 1; at t = 0.5 they are 0.25 and 0.75.
            interpolator = 1.0f - interpolator;
            interpolator *= interpolator;
            
            List<ScreenSprite> lastFaceOut = m_spriteCrossFaders[m_buildModeLast];
            int lastFaceListSize = lastFaceOut.Count; 
            for (int spr = 0; spr < lastFaceListSize; ++spr)
            {
                ScreenSprite lastFaceOutSprite = lastFaceOut[spr];
                lastFaceOutSprite.Tint = new Color(1.0f, 1.0f, 1.0f, interpolator);
            }

            interpolator = 1.0f - interpolator;

            List<ScreenSprite> currentFaceIn = m_spriteCrossFaders[m_buildMode];
            lastFaceListSize = currentFaceIn.Count;
            for (int spr = 0; spr < lastFaceListSize; ++spr)
            {
                ScreenSprite currentFaceInSprite = currentFaceIn[spr];
                currentFaceInSprite.Tint = new Color(1.0f, 1.0f, 1.0f, interpolator);
            }
        }

        public void UpdateDecorTransition(float interpolator)
        {
            // The incoming side decor slides from y 1.0 to 0.65 with a smooth step; the outgoing
            // pair uses 1 - t to slide back, at the last depth.
            m_spritesDecorLeft[m_buildMode].Depth    = DecorDepth;
            m_spritesDecorLeft[m_buildMode].Position = Vector2.SmoothStep(SideDecorLeftPosLast, SideDecorLeftPos, interpolator);
            
            m_spritesDecorRight[m_buildMode].Depth    = DecorDepth;
            m_spritesDecorRight[m_buildMode].Position = Vector2.SmoothStep(SideDecorRightPosLast, SideDecorRightPos, interpolator);
            
            interpolator = 1.0f - interpolator;
            
            m_spritesDecorLeft[m_buildModeLast].Depth    = DecorDepthLast;
            m_spritesDecorLeft[m_buildModeLast].Position = Vector2.SmoothStep(SideDecorLeftPosLast, SideDecorLeftPos, interpolator);
            
            m_spritesDecorRight[m_buildModeLast].Depth    = DecorDepthLast;
            m_spritesDecorRight[m_buildModeLast].Position = Vector2.SmoothStep(SideDecorRightPosLast, SideDecorRightPos, interpolator);
        }

        public void UpdateTrackStatText( float trackLength )
        {   
            // The length is truncated to whole metres, so 123.9 shows as Track Length: 123m.
            StringBuilder strBlder = m_trackDistanceText.Text;

            strBlder.Length = 0;
            strBlder.Append("Track Length: ");
            strBlder.Append((int)trackLength);
            strBlder.Append("m");
        }

        /// <summary>
        /// Sets only the target angle; Update turns the sprite toward it over later frames. Rock,
        /// Dirt, Grass and Snow map to entries 0 to 3; any other value keeps the current target.
        /// </summary>
        public void UpdateTerrainPalette(Terrain.TerrainPalette selected)
        {
            if (selected == Terrain.TerrainPalette.Rock)
            {
                m_terrainPaletteRotation = TerrainPaletteRotations[0];
            }
            else if (selected == Terrain.TerrainPalette.Dirt)
            {
                m_terrainPaletteRotation = TerrainPaletteRotations[1];
            }
            else if (selected == Terrain.TerrainPalette.Grass)
            {
                m_terrainPaletteRotation = TerrainPaletteRotations[2];
            }
            else if (selected == Terrain.TerrainPalette.Snow)
            {
                m_terrainPaletteRotation = TerrainPaletteRotations[3];
            }            
        }

        public void UpdatePropSelectedText(ref string category, ref string name, float intensity, float scale)
        {
            m_textPropData.Text.Length = 0;
            m_textPropData.Text.AppendLine(name);

            // The name goes on the first line and the values on the second, e.g. Intensity:0.5 |
            // Scale:2.
            m_textPropData.Text.AppendLine("Intensity:" + intensity + " | Scale:" + scale);            
        }

        public void UpdatePropSelectedPointer(float interpolator)
        {
            m_propSelectMark.Depth = PropSelectMarkDepth;
            // 0 places the mark at x 0.41 and 1 at x 0.59.
            m_propSelectMark.Position = Vector2.Lerp(PropSelectMarkStart, PropSelectMarkEnd, interpolator);
        }

        public void UpdatePositionText(ref Vector3 pos)
        {
            StringBuilder strBldr = m_textMapPos.Text;
            strBldr.Length = 0;

            // Y maps to north or south and X to east or west, printing the magnitude; zero counts
            // as south or west. (12.5, -3, 40) gives 3'S 12.5'E and Elevation 40m.
            if (pos.Y > 0.0f)
            {
                strBldr.Append(pos.Y);
                strBldr.Append("'N ");
            }
            else
            {
                strBldr.Append(-pos.Y); 
                strBldr.Append("'S ");
            }

            if (pos.X > 0.0f)
            {
                strBldr.Append(pos.X);
                strBldr.Append("'E ");
            }
            else
            {
                strBldr.Append(-pos.X);
                strBldr.Append("'W ");
            }
            
            StringBuilder elevationText   = m_textMapElevation.Text;
            elevationText.Length = 0;
            elevationText.Append("Elevation ");
            elevationText.Append(pos.Z);
            elevationText.Append("m");
        }

        public override void Draw(Renderer renderer, RunTime runTime)
        {            
            renderer.Push(m_screenSprites[ (int)BuildMode.All]);
            renderer.Push(m_screenText   [ (int)BuildMode.All]);
                            
            // The outgoing mode's sprites, but not its text, are pushed only during a transition,
            // so they vanish once it ends.
            renderer.Push(m_screenSprites[ m_buildMode]);                  
            renderer.Push(m_screenText   [ m_buildMode]);                  

            if (m_animating)
            {
                renderer.Push(m_screenSprites[ m_buildModeLast ]);                  
            }

            renderer.FlushSprites();
        }
    }

}
