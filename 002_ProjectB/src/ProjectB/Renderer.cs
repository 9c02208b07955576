/*
 * Collects meshes, props, lights, sprites and text each frame and draws them with XNA effects,
 * either to the back buffer or into fixed-size render targets. The Push overloads frustum-test
 * meshes and props, wrap the survivors as RenderEntity values in an opaque or an alpha-blended
 * list, and cache the Shader for each material's Effect and EffectLOD by effect ID. The Flush
 * methods then sort these lists, draw them and clear them. RenderEntities and FlushMeshesShadow
 * both read m_lightPriorityList[0], so a priority light has to be pushed before either runs. The
 * shadow and G-buffer flushes empty the shader cache, so entities for a later pass have to be
 * pushed after them.
 */
using System.Collections.Generic;
using System.Text;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;

namespace ProjectB
{
	/// <summary>
	/// Holds per-frame queues that the Push methods fill and the Flush methods drain; entries left
	/// in a list are drawn by the next flush that handles that list.
	/// </summary>
	public class Renderer
	{
		private GameManager  m_game;

		/// <summary>
		/// Off-screen scene target, 1024 square with 24-bit depth and 4 multisamples;
		/// FlushMeshSetup and FlushSpritesWorld fit viewports inside it, and PostProcess reads it
		/// as both the base image and the source of the first reduction.
		/// </summary>
		private RenderTarget2D	m_drawBuffer;
		/// <summary>
		/// Reflection pass target; PostProcessReflect blurs it into m_bufferReflectionBlur, which
		/// RenderEntities hands to every cached shader as ReflectionMap.
		/// </summary>
		private RenderTarget2D  m_bufferReflection;
        private RenderTarget2D  m_bufferReflectionBlur;
		/// <summary>
		/// Two 256-pixel reduction buffers: PostProcess draws m_drawBuffer into D1, then D1 into
		/// D2, and gives both to the final composite as ShaderMap1 and ShaderMap2.
		/// </summary>
		private RenderTarget2D	m_bufferD1;
		private RenderTarget2D	m_bufferD2;
		
		/// <summary>
		/// 2048-square target filled by FlushMeshesShadow and bound to every cached shader as
		/// ShadowMap in RenderEntities.
		/// </summary>
		private RenderTarget2D  m_shadowMap;
		/// <summary>
		/// 512-square target filled by FlushMeshesGBuffer and bound to every cached shader as
		/// GBufferMap in RenderEntities.
		/// </summary>
		private RenderTarget2D  m_gBuffer;
		
		/// <summary>
		/// Single-triangle mesh drawn once per effect pass by every post-process step.
		/// </summary>
		private Mesh			m_screenMesh;
		/// <summary>
		/// Per-frame queues, split by RenderEntity.AlphaBlended at push time; FlushMeshOpaque can
		/// also copy fading opaque entries into the alpha list.
		/// </summary>
		private List<RenderEntity> m_renderEntities;
		private List<RenderEntity> m_renderEntitiesAlpha;
		
        private List<ScreenSprite> m_spriteList;
		private List<ScreenText> m_screenTextList;
		
		/// <summary>
		/// Lights pushed without priority; FlushLightsNonPriority clears only this list.
		/// </summary>
		private List<Light>		m_lightList;
        /// <summary>
        /// Priority lights survive FlushLightsNonPriority; element 0 drives the shadow camera and
        /// supplies the LightSet1 values given to every shader.
        /// </summary>
        private List<Light>     m_lightPriorityList;
		
		/// <summary>
		/// Shaders keyed by effect ID, filled by the Push methods for each material's Effect and
		/// EffectLOD; RenderEntities indexes it directly, so an entity whose shader is missing here
		/// throws KeyNotFoundException.
		/// </summary>
		private Dictionary<uint, Shader> m_shaderDictionary;
		
        /// <summary>
        /// Written only through the AmbientLight setter, which scales the vector by its own W.
        /// </summary>
        private Vector4     m_ambientLight;
        /// <summary>
        /// XYZ hold the fog color and W the fog distance, as the FogColor and FogDistance setters
        /// show; sent unchanged to every shader.
        /// </summary>
        private Vector4     m_fogParam;
		
		private SpriteBatch m_spriteBatch;
		private Camera		m_defaultCamera;
		private Camera		m_screenSpaceCamera;
		
		/// <summary>
		/// Scratch array of absolute bone transforms shared by the three entity render paths; it
		/// starts at 10 entries, grows to the largest bone count seen and never shrinks.
		/// </summary>
		private Matrix[]	m_boneTransforms;
		
		/// <summary>
		/// Full-size viewports of the shadow and G-buffer targets; FlushMeshesShadow passes the
		/// shadow one through the shadow camera's viewport to get the viewport it sets.
		/// </summary>
		private Viewport	m_shadowViewport;
		private Viewport	m_gbufferViewport;
		
		private Handle<Effect>  m_shadowEffect;
		private Handle<Effect>  m_gbufferEffect;
		
		/// <summary>
		/// The size comparer orders entities for the maxEnts cut and for the 10 alpha entries kept
		/// in size order; the plain comparer orders the rest before drawing.
		/// </summary>
		private RenderEntityComparer	m_renderEntityComparer;
		private RenderEntitySizeComparer m_renderEntitySizeComparer;
		private RenderEntitySizeAlphaComparer m_renderEntitySizeAlphaComparer;
		
		/// <summary>
		/// Applied by DefaultRasterizerState and FlushMeshSetup; the post-process passes replace it
		/// with CullNone.
		/// </summary>
		private RasterizerState     m_defaultRasterizerState;
		
        /// <summary>
        /// Always 1024, set in the constructor and WindowBufferResize; used to bound viewports when
        /// rendering into m_drawBuffer.
        /// </summary>
        private int         m_drawBufferWidth;
        private int         m_drawBufferHeight;
		
        /// <summary>
        /// Resolved through MaterialManager on every post-process call; the blur material serves
        /// the reflection blur and both reductions, the other one the final composite.
        /// </summary>
        private readonly Handle<Material> PostProcessMat = new Handle<Material>("mat_postprocess");
        private readonly Handle<Material> PostProcessBlurMat = new Handle<Material>("mat_postprocessblur");
        
        private const int   BufferD1Size = 256;
        private const int   BufferD2Size = 256;
        
        private const int   ReflectBufferSize = 128;
        
        private const int   GBufferSize = 512;
        
        public bool         DebugDisplay = false;
        
        /// <summary>
        /// Sent to the composite shader as the Y component of its Saturation vector, with
        /// Saturation as X.
        /// </summary>
        public float        Desaturation = 0.0f;
        
        public float        Saturation = 0.0f;
        
        /// <summary>
        /// Doubled before it reaches the composite shader, so the default 0.5 on each channel
        /// arrives as 1.0.
        /// </summary>
        public Vector3      Tint = new Vector3(0.5f, 0.5f, 0.5f);
        
        /// <summary>
        /// Added to each entity's LOD in RenderEntities; a sum above zero picks the material's
        /// EffectLOD and, for props, the LOD model, so -1 keeps LOD 1 entities at full detail.
        /// </summary>
        public int          LODOffset = 0;
        
		/// <summary>
		/// Builds every render target at a fixed size that does not depend on the back buffer, plus
		/// the queues, the two cameras and the post-process triangle.
		/// </summary>
		public Renderer( GameManager game )
		{
			m_game = game;

			PresentationParameters pp = game.GraphicsDevice.PresentationParameters;
			
			int bufWidth = 1024;
			int bufHeight = 1024;

            m_drawBufferWidth = bufWidth;
            m_drawBufferHeight = bufHeight;

			m_drawBuffer      = new RenderTarget2D(m_game.GraphicsDevice, bufWidth, bufHeight, false, SurfaceFormat.Color, DepthFormat.Depth24, 4, RenderTargetUsage.DiscardContents);

			m_bufferReflection      = new RenderTarget2D(m_game.GraphicsDevice, ReflectBufferSize, ReflectBufferSize, false, SurfaceFormat.Dxt1, DepthFormat.Depth16, 0, RenderTargetUsage.DiscardContents);
            m_bufferReflectionBlur  = new RenderTarget2D(m_game.GraphicsDevice, ReflectBufferSize, ReflectBufferSize, false, SurfaceFormat.Dxt1, DepthFormat.None, 0, RenderTargetUsage.DiscardContents);
			
			m_bufferD1              = new RenderTarget2D(m_game.GraphicsDevice, BufferD1Size, BufferD1Size, false, SurfaceFormat.Dxt1, DepthFormat.None, 0, RenderTargetUsage.DiscardContents);
			m_bufferD2              = new RenderTarget2D(m_game.GraphicsDevice, BufferD2Size, BufferD2Size, false, SurfaceFormat.Dxt1, DepthFormat.None, 0, RenderTargetUsage.DiscardContents);
		
			m_shadowMap             = new RenderTarget2D(m_game.GraphicsDevice, 2048, 2048, false, SurfaceFormat.Color, DepthFormat.Depth16, 0, RenderTargetUsage.DiscardContents);
			m_gBuffer               = new RenderTarget2D(m_game.GraphicsDevice, GBufferSize,  GBufferSize,  false, SurfaceFormat.Color, DepthFormat.Depth16, 0, RenderTargetUsage.DiscardContents);

            // Initial capacities only; each list grows past them when more is pushed.
            m_renderEntities = new List<RenderEntity>(200);
            m_renderEntitiesAlpha = new List<RenderEntity>(100);
			
			m_spriteList            = new List<ScreenSprite>(50);
			m_screenTextList        = new List<ScreenText>(50);
            
			m_lightList             = new List<Light>(1);
			m_lightPriorityList     = new List<Light>(1);
			m_shaderDictionary      = new Dictionary<uint, Shader>(5);
			
            m_ambientLight      = new Vector4(0.0f, 0.0f, 0.0f, 1.0f);
			m_fogParam          = new Vector4(1.0f, 0.95f, 0.90f, 0.0f);
			
			m_spriteBatch           = new SpriteBatch(game.GraphicsDevice);
			m_defaultCamera         = new Camera();
		    m_screenSpaceCamera     = new Camera();
			
			// Orthographic camera with aspect 1 and height 1, looking down -Z with +Y up; its
			// view-projection places the screen triangle in every post-process pass.
			m_screenSpaceCamera.Orthographic = true;
			m_screenSpaceCamera.AspectRatio  = 1.0f;
			m_screenSpaceCamera.OrthographicHeight = 1.0f;
			
			m_screenSpaceCamera.LookAt(-Vector3.UnitZ, Vector3.UnitY);
			
			m_boneTransforms    = new Matrix[10];

			m_screenMesh             = new Mesh(PostProcessMat);
			
            // Three indices 0, 2, 1 over positions at z = -0.11 with corners (2,1), (-1,1) and
            // (-1,-2); post-processing runs with CullNone, so this winding does not matter there.
            IndexBuffer        screenIndices = m_game.Buffers.CreateIndexBuffer(3);
			short[]				screenIndicesArray = new short[3] { 0, 2, 1 };
			screenIndices.SetData(screenIndicesArray);			
			m_screenMesh.IndexBuffer = screenIndices;
			
			VertexBuffer       screenPositions = m_game.Buffers.CreatePositionBuffer(3);
			Vector3[]            screenPosArray = new Vector3[3] { new Vector3( 2.0f,  1.0f, -0.11f ), 
                                                                   new Vector3(-1.0f,  1.0f, -0.11f ),
                                                                   new Vector3(-1.0f, -2.0f, -0.11f ) };
		
			screenPositions.SetData(screenPosArray);			
			m_screenMesh.PositionBuffer = screenPositions;
			
			m_screenMesh.FinalizeBinding();	

            m_shadowEffect = new Handle<Effect>("fx_shadowmap");
            m_gbufferEffect = new Handle<Effect>("fx_gbuffer");

			// Built from the created targets' own sizes, so each viewport matches its target.
			m_shadowViewport = new Viewport(0, 0, m_shadowMap.Width, m_shadowMap.Height);
			m_gbufferViewport = new Viewport(0, 0, m_gBuffer.Width, m_gBuffer.Height);
		
            m_renderEntityComparer = new RenderEntityComparer();
			m_renderEntitySizeComparer = new RenderEntitySizeComparer();
			m_renderEntitySizeAlphaComparer = new RenderEntitySizeAlphaComparer();
			
			m_defaultRasterizerState = new RasterizerState();
			m_defaultRasterizerState.MultiSampleAntiAlias = true;
			m_defaultRasterizerState.DepthBias = -0.05f;
            m_defaultRasterizerState.CullMode = CullMode.CullCounterClockwiseFace;
		}
		
		/// <summary>
		/// Recreates only m_drawBuffer, disposing the old one first, and keeps it at 1024 square
		/// whatever the new window size; the other targets are left as they are.
		/// </summary>
		public void WindowBufferResize()
		{
			int bufWidth = 1024;
			int bufHeight = 1024;

			m_drawBufferWidth = bufWidth;
			m_drawBufferHeight = bufHeight;
			
			m_drawBuffer.Dispose();
			m_drawBuffer      = new RenderTarget2D(m_game.GraphicsDevice, bufWidth, bufHeight, false, SurfaceFormat.Color, DepthFormat.Depth24, 4, RenderTargetUsage.DiscardContents);
		}
		
		private GameManager GameManager
		{
			get	{ return m_game; }
		}
		
		/// <summary>
		/// Text marked Cull is dropped here and never queued; queued text stays until a sprite
		/// flush or FlushMeshLightShaderComplete clears it.
		/// </summary>
		public void Push(ScreenText text)
		{
			if (text.Cull == false)
			{
				m_screenTextList.Add(text);
			}
		}
		
		public void Push(List<ScreenText> textList)
		{
			int count = textList.Count;
			
			for (int i = 0; i < count; ++i)
			{
				ScreenText text = textList[i];
				
				if (text.Cull == false)
				{
					m_screenTextList.Add(text);
				}
			}
		}
		
		/// <summary>
		/// Same rule as for text: culled sprites are skipped at push time.
		/// </summary>
		public void Push(ScreenSprite sprite)
		{
			if (sprite.Cull == false)
			{
				m_spriteList.Add(sprite);
			}
		}
		
		public void Push(List<ScreenSprite> spriteList)
		{
			int count = spriteList.Count;
			
			for (int i = 0; i < count; ++i)
			{
				ScreenSprite sprite = spriteList[i];
				
				if (sprite.Cull == false)
				{
					m_spriteList.Add(sprite);
				}
			}
		}
		
		/// <summary>
		/// Frustum-tests each mesh entity by the sphere from its Bound and Spatial, skips meshes
		/// with no primitives, and queues the rest unless RenderEntity marks them culled; shaders
		/// for both LOD levels are cached so RenderEntities finds either one.
		/// </summary>
		public void Push( List<MeshEntity> meshEntityList, Camera camera )	
		{
			BoundingFrustum	frustum = camera.BoundingFrustum;
			int				meshEntCount = meshEntityList.Count;
			BoundingSphere	sphere;
			
			MaterialManager materials = this.GameManager.Materials;
			ShaderManager shaders = this.GameManager.Shaders;
			Vector3 eye = camera.Position;
			// Square of 1/MathUtil.Tan(FOV/2), computed once for the whole list; if Tan returns
			// 0.5 the factor is (1/0.5)^2 = 4. RenderEntity receives it together with the
			// eye-to-center vector and the sphere radius.
			float invFOVSquared = 1.0f / MathUtil.Tan(camera.FOV * 0.5f);
			invFOVSquared *= invFOVSquared;

			for (int i = 0; i < meshEntCount; ++i)
			{
				MeshEntity meshEnt = meshEntityList[i];

				if (meshEnt.Mesh.PrimitiveCount <= 0)
				{
					continue;
				}

				meshEnt.Bound.GetSphere(meshEnt.Spatial, out sphere);

				if (frustum.Contains(sphere) == ContainmentType.Disjoint)
					continue;
				
				Vector3     eyeVec = sphere.Center - eye;
				
				Handle<Material> matId = meshEnt.Mesh.Material;
				Material mat = materials.Get( matId );
				
				// The material handle's ID is stored as an int and compared in RenderEntities to
				// decide whether textures need rebinding.
				RenderEntity renderEnt = new RenderEntity(meshEnt, mat, (int)matId.ID, ref eyeVec, invFOVSquared, sphere.Radius);
				
				// The constructor can mark an entity culled from its distance, factor and radius;
				// such entities are neither queued nor have their shaders cached.
				if (renderEnt.Cull == true)
					continue;
					
				if (renderEnt.AlphaBlended == false)
					m_renderEntities.Add( renderEnt );
				else
					m_renderEntitiesAlpha.Add( renderEnt );
					
				// Effect and EffectLOD are checked separately because either can be chosen at draw
				// time; when both share an ID the second check finds it, so Dictionary.Add never
				// gets a duplicate key.
				if ( m_shaderDictionary.ContainsKey( mat.Effect.ID ) == false )
				{
					Shader shader = shaders.Get( mat.Effect );
					m_shaderDictionary.Add( mat.Effect.ID, shader );
				}
				
				if ( m_shaderDictionary.ContainsKey( mat.EffectLOD.ID ) == false )
				{
					Shader shader = shaders.Get( mat.EffectLOD );
					m_shaderDictionary.Add( mat.EffectLOD.ID, shader );
				}
			}
		}
		
		/// <summary>
		/// Queues a prop without a frustum test, a RenderEntity Cull check or a PropUsage check,
		/// using the three-argument RenderEntity constructor that takes no camera data.
		/// </summary>
		public void PushNoCull( PropEntity propEntity )
		{
			MaterialManager materials = this.GameManager.Materials;
			ShaderManager shaders = this.GameManager.Shaders;
			PropManager props = this.GameManager.Props;
			
			Prop prop = props.Get( propEntity.Prop );
			Handle<Material> matId = prop.Material;
			Material mat = materials.Get(matId);
			
			RenderEntity renderEnt = new RenderEntity(propEntity, mat, (int)matId.ID);
			
			if (renderEnt.AlphaBlended == false)
				m_renderEntities.Add( renderEnt );
			else
				m_renderEntitiesAlpha.Add( renderEnt );
				
			if ( m_shaderDictionary.ContainsKey( mat.Effect.ID ) == false )
			{
				Shader shader = shaders.Get( mat.Effect );
				m_shaderDictionary.Add( mat.Effect.ID, shader );
			}
			
			if ( m_shaderDictionary.ContainsKey( mat.EffectLOD.ID ) == false )
			{
				Shader shader = shaders.Get( mat.EffectLOD );
				m_shaderDictionary.Add( mat.EffectLOD.ID, shader );
			}
		}
		
		/// <summary>
		/// Single-prop form of the list overload, with the same sphere test and Cull check but no
		/// filter on PropUsage.Visible.
		/// </summary>
		public void Push( PropEntity propEntity, Camera camera)
		{
			MaterialManager materials = this.GameManager.Materials;
			ShaderManager shaders = this.GameManager.Shaders;
			PropManager props = this.GameManager.Props;
			
			Vector3 eye = camera.Position;
			float invFOVSquared = 1.0f / MathUtil.Tan(camera.FOV * 0.5f);
			invFOVSquared *= invFOVSquared;

			BoundingSphere sphere;
			
			propEntity.Bound.GetSphere(propEntity.Spatial, out sphere);

			if (camera.BoundingFrustum.Contains(sphere) != ContainmentType.Disjoint)
			{
				Prop prop = this.GameManager.Props.Get(propEntity.Prop);
				Handle<Material> matId = prop.Material;
				Material mat = materials.Get(matId);
				
				Vector3 eyeVec = sphere.Center - eye;
				
				RenderEntity renderEnt = new RenderEntity(propEntity, mat, (int)matId.ID, ref eyeVec, invFOVSquared, sphere.Radius);

				if (renderEnt.Cull == true)
					return;
					
				if (renderEnt.AlphaBlended == false)
					m_renderEntities.Add(renderEnt);
				else
					m_renderEntitiesAlpha.Add(renderEnt);

				if (m_shaderDictionary.ContainsKey(mat.Effect.ID) == false)
				{
					Shader shader = shaders.Get(mat.Effect);
					m_shaderDictionary.Add(mat.Effect.ID, shader);
				}
				
				if (m_shaderDictionary.ContainsKey(mat.EffectLOD.ID) == false)
				{
					Shader shader = shaders.Get(mat.EffectLOD);
					m_shaderDictionary.Add(mat.EffectLOD.ID, shader);
				}
			}

		}
		
		/// <summary>
		/// Like the mesh overload, except that only props whose Type is PropUsage.Visible are
		/// considered and the material comes from the Prop the entity refers to.
		/// </summary>
		public void Push( List<PropEntity> propEntityList, Camera camera)
		{
			BoundingFrustum frustum = camera.BoundingFrustum;
			int				propEntCount = propEntityList.Count;
			BoundingSphere	        sphere;
			
			MaterialManager materials = this.GameManager.Materials;
			ShaderManager shaders = this.GameManager.Shaders;
			PropManager props = this.GameManager.Props;

			Vector3 eye = camera.Position;
			float invFOVSquared = 1.0f / MathUtil.Tan(camera.FOV * 0.5f);
			invFOVSquared *= invFOVSquared;

			for (int i = 0; i < propEntCount; ++i)
			{
				PropEntity propEnt = propEntityList[i];
				
				if (propEnt.Type != Prop.PropUsage.Visible)						
					continue;
				
				propEnt.Bound.GetSphere(propEnt.Spatial, out sphere);
				
				if (frustum.Contains(sphere) == ContainmentType.Disjoint)
					continue;
				
				Prop prop = this.GameManager.Props.Get(propEnt.Prop);
				Handle<Material> matId = prop.Material;
				Material mat = materials.Get(matId);

				Vector3 eyeVec = sphere.Center - eye;

				RenderEntity renderEnt = new RenderEntity(propEnt, mat, (int)matId.ID, ref eyeVec, invFOVSquared, sphere.Radius);

				if (renderEnt.Cull == true)
					continue;
					
				if (renderEnt.AlphaBlended == false)
					m_renderEntities.Add(renderEnt);
				else
					m_renderEntitiesAlpha.Add(renderEnt);

				if (m_shaderDictionary.ContainsKey(mat.Effect.ID) == false)
				{
					Shader shader = shaders.Get(mat.Effect);
					m_shaderDictionary.Add(mat.Effect.ID, shader);
				}
				
				if (m_shaderDictionary.ContainsKey(mat.EffectLOD.ID) == false)
				{
					Shader shader = shaders.Get(mat.EffectLOD);
					m_shaderDictionary.Add(mat.EffectLOD.ID, shader);
				}
			} //end loop propEnt
		}
		
		public void Push(Light light)
		{
			Push( light, false );
		}
        
		/// <summary>
		/// Priority decides which list the light joins; the drawing code reads only the first
		/// element of the priority list.
		/// </summary>
		public void Push(Light light, bool priority )
		{
			if (priority)
                m_lightPriorityList.Add(light);
            else
                m_lightList.Add(light);
		}
			
		public void Push(List<Light> lightList )
		{
			Push( lightList, false );
		}
		
		public void Push(List<Light> lightList, bool priority )
		{
			if (priority)
				m_lightPriorityList.AddRange( lightList );
            else
                m_lightList.AddRange( lightList );
		}
        
        /// <summary>
        /// Empties both light lists; afterwards a priority light has to be pushed again before any
        /// entity or shadow flush.
        /// </summary>
        public void FlushLights()
        {
            m_lightPriorityList.Clear();
            m_lightList.Clear();   
        }
        
        /// <summary>
        /// Keeps the priority lights across frames while dropping the rest.
        /// </summary>
        public void FlushLightsNonPriority()
        {
            m_lightList.Clear();   
        }

		public void ClearScreen( Color clearColor )
		{
			GameManager.GraphicsDevice.Clear( clearColor );
		}
		
		public void ClearDepth()
		{
			// Clears only the depth buffer, to 100000; with ClearOptions.DepthBuffer the color
			// argument has no effect.
			GameManager.GraphicsDevice.Clear( ClearOptions.DepthBuffer, Color.White, 100000.0f, 0 );
		}
		
		public Vector4 AmbientLight
		{
			// Scales all four components by W, W itself included: (0.5, 0.4, 0.2, 2) is stored as
			// (1, 0.8, 0.4, 4).
			set { m_ambientLight = value * value.W; }
		}
		
		/// <summary>
		/// Replaces color and distance together; the vector is passed by reference but stored as a
		/// copy.
		/// </summary>
		public void FogParam( ref Vector4 param )
		{
			m_fogParam = param;
		}
		
		public Vector3 FogColor
		{
			set { m_fogParam.X = value.X; m_fogParam.Y = value.Y; m_fogParam.Z = value.Z; }
		}
		
		public float FogDistance
		{
			set { m_fogParam.W = value; }
		}
		
		public void SetViewport( Viewport viewPort )
		{
			GameManager.GraphicsDevice.Viewport = viewPort;
		}
		
		public void DefaultRasterizerState()
		{
			GameManager.GraphicsDevice.RasterizerState = m_defaultRasterizerState;
		}

		/// <summary>
		/// Prepares the device for a mesh flush: the camera takes the standard viewport's aspect
		/// ratio, and its own viewport is fitted inside the standard viewport or, when postProcess
		/// is true, inside a 1024-square rectangle that matches m_drawBuffer.
		/// </summary>
		public void FlushMeshSetup(Camera camera, bool postProcess)
		{
			camera.AspectRatio = GameManager.StandardViewport.AspectRatio;
			
			Viewport boundingVp = GameManager.StandardViewport;
			if (postProcess)
			{ 
                boundingVp = new Viewport(0, 0, m_drawBufferWidth, m_drawBufferHeight);
			}
			
			Viewport modifedVp = camera.Viewport.GetModifedViewport( boundingVp );
			SetViewport( modifedVp );
			
			GameManager.GraphicsDevice.RasterizerState = m_defaultRasterizerState;
		}
		
		/// <summary>
		/// The opaque flush runs first because it may copy fading entries into the alpha list,
		/// which the alpha flush then draws with depth writes on.
		/// </summary>
		public void FlushMeshAll(float frameTime, Camera camera, int maxEnts, bool fade)
		{
			FlushMeshOpaque( frameTime, camera, maxEnts, fade );
			FlushMeshAlpha( frameTime, camera, maxEnts, fade, true );
		}

        /// <summary>
        /// Draws the opaque queue after limiting it to maxEnts entities, then empties it; an empty
        /// queue returns at once, leaving the device's blend and depth states as they were.
        /// </summary>
        public void FlushMeshOpaque(float frameTime, Camera camera, int maxEnts, bool fade )
		{
			int count = m_renderEntities.Count;
			
			if (count > 0)
			{
				GameManager.GraphicsDevice.BlendState = BlendState.Opaque;
				GameManager.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
    
				// After this sort the trailing entries are the ones the cut below removes, walking
				// backwards from the last index.
				m_renderEntities.Sort( m_renderEntitySizeComparer );
				
				int i = count - 1;
				// Example: 120 queued with maxEnts 100 gives cullCount 20, so indices 119 down to
				// 100 are marked culled and i ends at 99; a cullCount of zero or less skips the
				// cut.
				int cullCount = count - maxEnts;
				
				if (cullCount > 0)
				{
					// mark the N ents with smallest screen size as culled
					if (fade)
					{
						// Entities still above 0.01 fade out: CullAlpha drops by frameTime and a
						// copy with scaled diffuse alpha joins the alpha queue. The opaque entry
						// is marked culled either way, so at 0.01 or below the entity is simply
						// not drawn.
						for (int x = 0; x < cullCount; ++x)
						{
							RenderEntity renderEnt = m_renderEntities[i];
						
							if (renderEnt.PropEnt != null)
							{
								if (renderEnt.PropEnt.CullAlpha > 0.01f)
								{
									float newAlpha = renderEnt.PropEnt.CullAlpha - frameTime;
									renderEnt.PropEnt.CullAlpha = newAlpha;
									// Diffuse alpha is multiplied, not replaced: a material alpha
									// of 0.8 with CullAlpha 0.5 draws at 0.4.
									renderEnt.MatDiffuse.W *= newAlpha;
									m_renderEntitiesAlpha.Add( renderEnt );
								}
							}
							else if (renderEnt.MeshEnt != null)
							{
								if (renderEnt.MeshEnt.CullAlpha > 0.01f)
								{
									float newAlpha = renderEnt.MeshEnt.CullAlpha - frameTime;
									renderEnt.MeshEnt.CullAlpha = newAlpha;
									renderEnt.MatDiffuse.W *= newAlpha;
									m_renderEntitiesAlpha.Add( renderEnt );
								}
							}
							
							// Written back into the list so that RenderEntities sees the Cull flag
							// at this index.
							renderEnt.Cull = true;
							m_renderEntities[i] = renderEnt;
							
							--i;
						}
					}
					else
					{
						// mark the N ents with smallest screen size as culled
						for (int x = 0; x < cullCount; ++x)
						{
							RenderEntity renderEnt = m_renderEntities[i];
							renderEnt.Cull = true;
							m_renderEntities[i] = renderEnt;
							--i; 
						}
					}
				}

				// if fading, revert remaining ents alpha
				if (fade)
				{
					// Walks the kept entries from i down to 0; any whose CullAlpha is below 0.99
					// fades in by frameTime and is drawn from the alpha queue instead. The value
					// is not clamped, so 0.98 plus a 0.05 frame reaches 1.03 and stops stepping.
					for (; i >= 0; --i)
					{
						RenderEntity renderEnt = m_renderEntities[i];
						
						if (renderEnt.PropEnt != null)
						{
							if (renderEnt.PropEnt.CullAlpha < 0.99f)
							{
								float newAlpha = renderEnt.PropEnt.CullAlpha + frameTime;
								renderEnt.PropEnt.CullAlpha = newAlpha;
								
								renderEnt.MatDiffuse.W *= newAlpha;
								m_renderEntitiesAlpha.Add( renderEnt );
								
								renderEnt.Cull = true;
								m_renderEntities[i] = renderEnt; //FYI, overwirting a cull render as normal here as an alpha...just saving from sorting once
							}
						}
						if (renderEnt.MeshEnt != null)
						{
							if (renderEnt.MeshEnt.CullAlpha < 0.99f)
							{
								float newAlpha = renderEnt.MeshEnt.CullAlpha + frameTime;
								renderEnt.MeshEnt.CullAlpha = newAlpha;
								
								renderEnt.MatDiffuse.W *= newAlpha;
								m_renderEntitiesAlpha.Add( renderEnt );
								
								renderEnt.Cull = true;
								m_renderEntities[i] = renderEnt; //FYI, overwirting a cull render as normal here as an alpha...just saving from sorting once
							}
						}
					}
				}

				
				// RenderEntities rebinds textures only when the effect or material ID differs from
				// the previous drawn entry, so this order decides how often that happens; culled
				// entries stay in the list and are skipped.
				m_renderEntities.Sort( 0, m_renderEntities.Count, m_renderEntityComparer );
			
				RenderEntities( m_renderEntities, camera );
				m_renderEntities.Clear();
			}
		}
		
		/// <summary>
		/// Draws the alpha queue with non-premultiplied blending; writeDepth chooses between depth
		/// writes and read-only depth testing.
		/// </summary>
		public void FlushMeshAlpha(float frameTime, Camera camera, int maxEnts, bool fade, bool writeDepth)
		{
			if (m_renderEntitiesAlpha.Count > 0)
			{
				GameManager.GraphicsDevice.BlendState = BlendState.NonPremultiplied;
				GameManager.GraphicsDevice.DepthStencilState = writeDepth ? DepthStencilState.Default : DepthStencilState.DepthRead;

				int offset = 0;
				int count = m_renderEntitiesAlpha.Count;

				// With more than 10 entries, the first 10 in size order keep their places and only
				// the rest are re-sorted with the entity comparer; 25 entries leave indices 0-9 by
				// size and sort 10-24. With 10 or fewer, all of them are sorted by the entity
				// comparer.
				if (m_renderEntitiesAlpha.Count > 10)
				{
					m_renderEntitiesAlpha.Sort(m_renderEntitySizeComparer);
					offset = 10;
				}

				m_renderEntitiesAlpha.Sort(offset, count - offset, m_renderEntityComparer);

				RenderEntities(m_renderEntitiesAlpha, camera);
				m_renderEntitiesAlpha.Clear();
			}
		}
		
		/// <summary>
		/// End-of-frame reset: empties every queue, the shader cache and both light lists, and
		/// unbinds the index and vertex buffers from the device.
		/// </summary>
		public void FlushMeshLightShaderComplete()
		{
			m_shaderDictionary.Clear();
			m_renderEntities.Clear();
			m_renderEntitiesAlpha.Clear();
			m_spriteList.Clear();
			m_screenTextList.Clear();
			FlushLights();

            GameManager.GraphicsDevice.Indices = null;
            GameManager.GraphicsDevice.SetVertexBuffers(null);
		}
		
		/// <summary>
		/// Renders the opaque queue into the current target, normally set by SetShadowRenderTarget,
		/// from the first priority light's shadow camera; alpha entries are discarded without
		/// drawing. With no priority light pushed, the list index throws.
		/// </summary>
		public void FlushMeshesShadow()
		{
			Light light = m_lightPriorityList[0];
			Camera shadowCamera = light.ShadowCamera;

			// The 2048-square shadow viewport gives an aspect ratio of 1.
			shadowCamera.AspectRatio = m_shadowViewport.AspectRatio;

			Viewport modifedVp = shadowCamera.Viewport.GetModifedViewport(m_shadowViewport);
			SetViewport(modifedVp);
			
			GameManager.GraphicsDevice.BlendState = BlendState.Opaque;
			GameManager.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
			
			if (m_renderEntities.Count > 0)
			{
				m_renderEntities.Sort(m_renderEntityComparer);
				RenderShadowEntities(m_renderEntities, shadowCamera);
				m_renderEntities.Clear();
			}
			if (m_renderEntitiesAlpha.Count > 0)
			{
				m_renderEntitiesAlpha.Clear();
			}

			// Because the cache is emptied here, entities for the next pass have to be pushed
			// afterwards so that their shaders are added again.
			m_shaderDictionary.Clear();
			
            GameManager.GraphicsDevice.Indices = null;
            GameManager.GraphicsDevice.SetVertexBuffers(null);
		}
		
		/// <summary>
		/// Renders the opaque queue with the G-buffer effect from the given camera; it sets no
		/// viewport or target of its own, discards alpha entries and empties the shader cache, as
		/// the shadow flush does.
		/// </summary>
		public void FlushMeshesGBuffer(Camera camera)
		{
			GameManager.GraphicsDevice.BlendState = BlendState.Opaque;
			GameManager.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
			
			if (m_renderEntities.Count > 0)
			{
				m_renderEntities.Sort(m_renderEntityComparer);
				RenderGBufferEntities(m_renderEntities, camera);
				m_renderEntities.Clear();
			}
			if (m_renderEntitiesAlpha.Count > 0)
			{
				m_renderEntitiesAlpha.Clear();
			}

			m_shaderDictionary.Clear();

			GameManager.GraphicsDevice.Indices = null;
			GameManager.GraphicsDevice.SetVertexBuffers(null);
		}
		
		public void FlushSprites()
		{
			FlushSprites( m_defaultCamera );
		}
		
        /// <summary>
        /// Sprite flush into m_drawBuffer: the camera viewport is fitted inside the 1024 square,
        /// and that same viewport is set on the device and used to scale sprite positions and
        /// sizes.
        /// </summary>
        public void FlushSpritesWorld(Camera camera)
        {
			camera.AspectRatio = GameManager.StandardViewport.AspectRatio;
			
			Viewport boundingVp = new Viewport(0, 0, m_drawBufferWidth, m_drawBufferHeight);
			
			Viewport modifedVp = camera.Viewport.GetModifedViewport(boundingVp);				
			SetViewport(modifedVp);
			
			if (m_screenTextList.Count + m_spriteList.Count > 0)
			{
				RenderSprites(ref modifedVp);
				m_screenTextList.Clear();
				m_spriteList.Clear();
			}
        }
        
		/// <summary>
		/// Back-buffer sprite flush: the device viewport is the camera's bounded viewport, while
		/// sizes and positions are scaled by the modified viewport, so the two rectangles may
		/// differ.
		/// </summary>
		public void FlushSprites(Camera camera)
		{
			camera.AspectRatio = GameManager.StandardViewport.AspectRatio;
			
			Viewport modifedVp = camera.Viewport.GetModifedViewport(GameManager.StandardViewport);
			Viewport boundingVp = camera.Viewport.GetBoundedViewport(GameManager.StandardViewport);
			SetViewport(boundingVp);

			if (m_screenTextList.Count + m_spriteList.Count > 0)
			{
				RenderSprites(ref modifedVp);
				m_screenTextList.Clear();
				m_spriteList.Clear();
			}
		}
		
		/// <summary>
		/// These methods only switch the device's render target; EndRenderTarget returns to the
		/// back buffer.
		/// </summary>
		public void SetReflectionRenderTarget()
		{
			GameManager.GraphicsDevice.SetRenderTarget(m_bufferReflection);
		}

		public void SetGBufferRenderTarget()
		{
			GameManager.GraphicsDevice.SetRenderTarget(m_gBuffer);
		}

		public void SetShadowRenderTarget()
		{
			GameManager.GraphicsDevice.SetRenderTarget(m_shadowMap);
		}

		public void SetPostProcessTarget()
		{
			GameManager.GraphicsDevice.SetRenderTarget(m_drawBuffer);
		}
		
		public void EndRenderTarget()
		{
			GameManager.GraphicsDevice.SetRenderTarget(null);
		}
		
		/// <summary>
		/// Blurs m_bufferReflection into m_bufferReflectionBlur with the blur material, drawing the
		/// screen triangle once per pass; the blur buffer stays the current render target until
		/// another one is set.
		/// </summary>
		public void PostProcessReflect()
		{
			GameManager.GraphicsDevice.BlendState = BlendState.Opaque;
			GameManager.GraphicsDevice.DepthStencilState = DepthStencilState.None;
			GameManager.GraphicsDevice.RasterizerState = RasterizerState.CullNone;
			GraphicsDevice device = GameManager.GraphicsDevice;
			
			MaterialManager materials = this.GameManager.Materials;
			ShaderManager   shaders = this.GameManager.Shaders;
			
			Mesh ppMesh = m_screenMesh;
			
			device.Indices = ppMesh.IndexBuffer;
			device.SetVertexBuffers( ppMesh.Buffers );
			
			GameManager.GraphicsDevice.SetRenderTarget(m_bufferReflectionBlur);
			Viewport modifedVp = new Viewport(0, 0, ReflectBufferSize, ReflectBufferSize);
			SetViewport( modifedVp);
			
			Material ppMat = materials.Get( PostProcessBlurMat );
			Shader ppShader = shaders.Get( ppMat.Effect );
			
			ppShader.Effect.CurrentTechnique = ppShader.Effect.Techniques[0];
							
			ppShader.ViewProjection = m_screenSpaceCamera.BoundingFrustum.Matrix;

			ppShader.BaseMap = m_bufferReflection;
			ppShader.LightMap = GameManager.Textures.Get( ppMat.LightMap );

			foreach ( EffectPass pass in ppShader.Effect.CurrentTechnique.Passes )
			{
				pass.Apply();
					
				// Set after Apply, so this clamped linear sampler is the one in force for the
				// draw, whatever sampler state the pass applied.
				device.SamplerStates[0] = SamplerState.LinearClamp;
				device.DrawIndexedPrimitives( PrimitiveType.TriangleList, 0, 0, ppMesh.VertCount, 0, ppMesh.PrimitiveCount );
           	}	
		}
		
		/// <summary>
		/// Runs two reductions and then a composite: m_drawBuffer is drawn into D1 and D1 into D2,
		/// both 256 square; the back buffer is then cleared to white and the composite material
		/// draws from the full draw buffer plus both reductions.
		/// </summary>
		public void PostProcess()
		{
			GameManager.GraphicsDevice.BlendState = BlendState.Opaque;
			GameManager.GraphicsDevice.DepthStencilState = DepthStencilState.None;
			GameManager.GraphicsDevice.RasterizerState = RasterizerState.CullNone;
			GraphicsDevice device = GameManager.GraphicsDevice;
			
			// create blurred buffers
			MaterialManager materials = this.GameManager.Materials;
			ShaderManager   shaders = this.GameManager.Shaders;
			
			Mesh ppMesh = m_screenMesh;
			
			device.Indices = ppMesh.IndexBuffer;
			device.SetVertexBuffers( ppMesh.Buffers );

			GameManager.GraphicsDevice.SetRenderTarget(m_bufferD1);
			Viewport modifedVp = new Viewport(0, 0, BufferD1Size, BufferD1Size);
			SetViewport( modifedVp);
			
			Material ppMat = materials.Get( PostProcessBlurMat );
			Shader ppShader = shaders.Get( ppMat.Effect );
			
			ppShader.Effect.CurrentTechnique = ppShader.Effect.Techniques[0];
							
			ppShader.ViewProjection = m_screenSpaceCamera.BoundingFrustum.Matrix;

			ppShader.BaseMap = m_drawBuffer;
			ppShader.LightMap = GameManager.Textures.Get( ppMat.LightMap );

			foreach ( EffectPass pass in ppShader.Effect.CurrentTechnique.Passes )
			{
				pass.Apply();
					
				device.SamplerStates[0] = SamplerState.LinearClamp;
				
				device.DrawIndexedPrimitives( PrimitiveType.TriangleList, 0, 0, ppMesh.VertCount, 0, ppMesh.PrimitiveCount );
           	}	
			
			
			GameManager.GraphicsDevice.SetRenderTarget(m_bufferD2);
			modifedVp = new Viewport(0, 0, BufferD2Size, BufferD2Size);
			SetViewport( modifedVp);

			// Reuses the blur shader and technique from the first reduction; only the source
			// texture changes.
			ppShader.BaseMap = m_bufferD1;

			foreach ( EffectPass pass in ppShader.Effect.CurrentTechnique.Passes )
			{
				pass.Apply();
					
				device.SamplerStates[0] = SamplerState.LinearClamp;
				
				device.DrawIndexedPrimitives( PrimitiveType.TriangleList, 0, 0, ppMesh.VertCount, 0, ppMesh.PrimitiveCount );
           	}	
			           	
			// Back to the back buffer, so none of the three source targets is bound for writing
			// while the composite samples them.
			GameManager.GraphicsDevice.SetRenderTarget(null);
			
			// MultiSampleCount is 0 during the composite and is set back to 4 at the end, the same
			// count m_drawBuffer uses.
			GameManager.GraphicsDevice.PresentationParameters.MultiSampleCount = 0;
			ClearScreen( Color.White );
			
			//RADIAL BLUR
			SetViewport( GameManager.StandardViewport );
				
			Material radialMat = materials.Get( PostProcessMat );
			Shader radialShader = shaders.Get( radialMat.Effect );

			radialShader.Effect.CurrentTechnique = radialShader.Effect.Techniques[0];
							
			radialShader.ViewProjection = m_screenSpaceCamera.BoundingFrustum.Matrix;

			radialShader.BaseMap = m_drawBuffer;
			radialShader.ShaderMap1 = m_bufferD1;
			radialShader.ShaderMap2 = m_bufferD2;
			
            // Both values are packed into one Vector2 as (Saturation, Desaturation).
            radialShader.Saturation = new Vector2( Saturation, Desaturation );
            radialShader.Tint = Tint * 2.0f;
            
            
			foreach ( EffectPass pass in radialShader.Effect.CurrentTechnique.Passes )
			{
				pass.Apply();
					
				device.SamplerStates[0] = SamplerState.LinearClamp;
				
				device.DrawIndexedPrimitives( PrimitiveType.TriangleList, 0, 0, ppMesh.VertCount, 0, ppMesh.PrimitiveCount );
           	}
           	
			GameManager.GraphicsDevice.PresentationParameters.MultiSampleCount = 4;
		}
		
		/// <summary>
		/// Returns the largest number of TextureCoordinate elements in any mesh part's vertex
		/// declaration; parts with 2 and 1 give 2, and a model with no parts gives 0.
		/// RenderEntities caches the result on the PropEntity and uses it to pick a technique.
		/// </summary>
		public int CalculateUVSets( Model model )
		{
			int maxUVSets = 0; 
			
			foreach (var mesh in model.Meshes)
			{
				foreach (var meshPart in mesh.MeshParts)
				{
		            VertexElement[] vertexElements = meshPart.VertexBuffer.VertexDeclaration.GetVertexElements();
		            
		            int uvSets = 0;
		            for (int i = 0; i < vertexElements.Length; ++i)
		            {
		                if (vertexElements[i].VertexElementUsage == VertexElementUsage.TextureCoordinate)
		                {
		                    ++uvSets;
		                }
		            }
		            
		            if (uvSets >= maxUVSets)
		            {
		                maxUVSets = uvSets;
		            }
        		}
    		}
			
			return maxUVSets;
		}

		/// <summary>
		/// Main draw path: sets per-frame globals on every cached shader, then draws each entry not
		/// marked culled, choosing effect and model by LOD and rebinding textures only when the
		/// effect or material ID changes. Props draw through XNA Model meshes; mesh entities draw
		/// from their own buffers.
		/// </summary>
		public void RenderEntities(List<RenderEntity> renderEntities, Camera camera)
		{
			TextureManager	textures = GameManager.Textures;
			GraphicsDevice	device = GameManager.GraphicsDevice;
			ModelManager	models = GameManager.Models;
			PropManager		props = GameManager.Props;

			// set shader globals
			m_lightPriorityList[0].UpdateShadowCamera(camera);
            // The first priority light's shadow camera is updated from the view camera before its
            // matrix is read, so the shadow projection follows this camera.
            Matrix shadowTransform = m_lightPriorityList[0].ShadowCamera.BoundingFrustum.Matrix;
			int shaderCount = m_shaderDictionary.Count;
			foreach (Shader shader in m_shaderDictionary.Values)
			{
				shader.Eye = camera.Position;
				shader.ViewProjection = camera.BoundingFrustum.Matrix;
				shader.ShadowProj     = shadowTransform;
				shader.ShadowMap      = m_shadowMap;
				shader.GBufferMap      = m_gBuffer;
                shader.ReflectionMap    = m_bufferReflectionBlur;
				
                shader.LightSet1 = m_lightPriorityList[0].LightValues;

				shader.AmbientLight   = m_ambientLight;
				shader.FogParam       = m_fogParam;
				// OutlineTint is reset to zero once here; only props overwrite it in the loop
				// below.
				shader.OutlineTint    = new Vector4(0.0f, 0.0f, 0.0f, 0.0f);
			}

			// render
			uint currentEffectId = 0;
			// IDs of the last bound effect and material, compared for each entry to skip texture
			// binding that has already been done.
			uint matId = 0;

			for (int i = 0, renderEntCount = renderEntities.Count; i < renderEntCount; ++i)
			{
				if (renderEntities[i].Cull == false)
				{
					RenderEntity renderEnt = renderEntities[i];
					
					Material mat = renderEnt.Material;
					Handle<Effect> effectHandle = mat.Effect;
					
                    // Example: LODOffset 0 with entity LOD 1 gives 1, which selects EffectLOD and
                    // the LOD model; LODOffset -1 brings the sum to 0 and restores full detail.
                    int LODc = LODOffset + renderEnt.LOD;
                    if (LODc > 0)
                    {
						effectHandle = mat.EffectLOD;
					}
					
					Shader shader = m_shaderDictionary[effectHandle.ID];
					
					// Only the textures depend on this test; diffuse and glow-spec values are set
					// for every entry.
					bool doTexSwap  = effectHandle.ID != currentEffectId || renderEnt.MaterialID != matId;
					bool isProp = renderEnt.PropEnt != null;

					if ( doTexSwap )
					{
						currentEffectId = effectHandle.ID;
						matId = (uint)renderEnt.MaterialID;
						
						shader.BaseMap     = textures.Get( mat.BaseMap );
					    shader.LightMap    = textures.Get( mat.LightMap );
                        shader.ShaderMap1  = textures.Get( mat.ShaderMap1 );
                        shader.ShaderMap2  = textures.Get( mat.ShaderMap2 );
                        shader.ShaderMap3  = textures.Get( mat.ShaderMap3 );
                        shader.ShaderMap4  = textures.Get( mat.ShaderMap4 );
					}
                    
					shader.MatDiffuse      = renderEnt.MatDiffuse;
					shader.MatGlowSpec     = renderEnt.MatGlowSpec;
					
					
					if (isProp)
					{
						PropEntity propEnt = renderEnt.PropEnt;
						Prop prop = props.Get(propEnt.Prop);
				
						shader.OutlineTint = propEnt.OutlineTint;
						
						Model model;
                        if (LODc <= 0)
                        {
						    model = models.Get(prop.Model);
                        }
                        else
                        {
                            model = models.Get(prop.LODModel);   
                        }
				
						// Bone transforms come from the model when it has bones; otherwise slot 0
						// holds identity.
						if (model.Bones.Count > 0)
						{
							if (m_boneTransforms.Length < model.Bones.Count) m_boneTransforms = new Matrix[model.Bones.Count];
							model.CopyAbsoluteBoneTransformsTo(m_boneTransforms);
						}
						else
						{
							m_boneTransforms[0] = Matrix.Identity;
						}

						// A UVsets value of 0 means the count has not been computed yet, so it is
						// worked out once per prop entity and then reused.
						if (propEnt.UVsets == 0)
						{
							propEnt.UVsets = CalculateUVSets( model );
						}

						foreach ( ModelMesh mesh in model.Meshes )
						{
							foreach (ModelMeshPart meshPart in mesh.MeshParts)
							{
								// Each part's Effect is reassigned on every draw because the
								// shadow and G-buffer paths put their own effects on the same
								// model parts.
								meshPart.Effect = shader.Effect;
								// The technique index is the UV-set count minus one, so a model
								// with two texture-coordinate sets uses technique 1.
								shader.Effect.CurrentTechnique = shader.Effect.Techniques[propEnt.UVsets - 1];
							}

							// The bone's absolute transform is applied before the entity's world
							// matrix, which places each ModelMesh within the prop.
							shader.World = m_boneTransforms[mesh.ParentBone.Index] * propEnt.Spatial.World.Matrix; 
							mesh.Draw( );
						}
					}
					else
					{
						MeshEntity meshEnt = renderEnt.MeshEnt;
						Mesh mesh = meshEnt.Mesh;
						
						shader.World = meshEnt.Spatial.World.Matrix;

						device.Indices = mesh.IndexBuffer;
						device.SetVertexBuffers( mesh.Buffers );
						
						// Mesh entities always use technique 0, whatever their UV layout.
						shader.Effect.CurrentTechnique = shader.Effect.Techniques[0];
						
						foreach ( EffectPass pass in shader.Effect.CurrentTechnique.Passes )
						{
							pass.Apply();

							device.DrawIndexedPrimitives( PrimitiveType.TriangleList, 0, 0, mesh.VertCount, 0, mesh.PrimitiveCount );
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Draws every entry with the one shadow effect and checks neither Cull nor LOD: props
		/// always use prop.Model, and mesh entities use the effect's current technique as it
		/// stands.
		/// </summary>
		public void RenderShadowEntities( List<RenderEntity> renderEntities, Camera camera )
		{
			GraphicsDevice device = GameManager.GraphicsDevice;
			Shader	shadowShader = GameManager.Shaders.Get( m_shadowEffect );
						
			PropManager		props = GameManager.Props;
			ModelManager	models = GameManager.Models;
			
			// The shadow camera's view-projection goes into ShadowProj, the same matrix
			// RenderEntities later passes to the scene shaders.
			shadowShader.ShadowProj = camera.BoundingFrustum.Matrix;				

			int renderEntCount = renderEntities.Count;			
			for (int i = 0; i < renderEntCount; ++i)
			{
				if (renderEntities[i].PropEnt != null)
				{
					PropEntity   propEnt = renderEntities[i].PropEnt;
					Prop         prop = props.Get(propEnt.Prop);
					Model        model = models.Get(prop.Model);
					
					if (model.Bones.Count > 0)
					{
						if (m_boneTransforms.Length < model.Bones.Count) m_boneTransforms = new Matrix[model.Bones.Count];
						model.CopyAbsoluteBoneTransformsTo(m_boneTransforms);
					}
					else
					{
						m_boneTransforms[0] = Matrix.Identity;
					}
					
					foreach ( ModelMesh mesh in model.Meshes )
					{
						foreach (ModelMeshPart meshPart in mesh.MeshParts)
						{
							meshPart.Effect = shadowShader.Effect;						
						}
						
						shadowShader.World = m_boneTransforms[mesh.ParentBone.Index] * propEnt.Spatial.World.Matrix; 
						mesh.Draw( );
					}
				}
				else
				{
					MeshEntity   meshEnt = renderEntities[i].MeshEnt;
					Mesh         mesh = meshEnt.Mesh;
					
					shadowShader.World = meshEnt.Spatial.World.Matrix;
					
					device.Indices = mesh.IndexBuffer;
					device.SetVertexBuffers( mesh.Buffers );
												
					foreach ( EffectPass pass in shadowShader.Effect.CurrentTechnique.Passes )
					{
						pass.Apply();

						device.DrawIndexedPrimitives( PrimitiveType.TriangleList, 0, 0, mesh.VertCount, 0, mesh.PrimitiveCount );
					}
				}
			
			}
		}

		/// <summary>
		/// Same structure as the shadow path but with the G-buffer effect; ViewProjection and Eye
		/// are set from the camera once, before the loop.
		/// </summary>
		public void RenderGBufferEntities(List<RenderEntity> renderEntities, Camera camera)
		{

			GraphicsDevice device = GameManager.GraphicsDevice;
			Shader gbufferShader = GameManager.Shaders.Get(m_gbufferEffect);

			PropManager props = GameManager.Props;
			ModelManager	models = GameManager.Models;

            int renderEntCount = renderEntities.Count;

			gbufferShader.ViewProjection = camera.BoundingFrustum.Matrix;
			gbufferShader.Eye = camera.Position;

			for (int i = 0; i < renderEntCount; ++i)
			{
				if (renderEntities[i].PropEnt != null)
				{
					PropEntity propEnt = renderEntities[i].PropEnt;
					Prop       prop = props.Get(propEnt.Prop);
					Model      model = models.Get(prop.Model);

					if (model.Bones.Count > 0)
					{
						if (m_boneTransforms.Length < model.Bones.Count) m_boneTransforms = new Matrix[model.Bones.Count];
						model.CopyAbsoluteBoneTransformsTo(m_boneTransforms);
					}
					else
					{
						m_boneTransforms[0] = Matrix.Identity;
					}

					foreach (ModelMesh mesh in model.Meshes)
					{
						foreach (ModelMeshPart meshPart in mesh.MeshParts)
						{
							meshPart.Effect = gbufferShader.Effect;
						}

						gbufferShader.World = m_boneTransforms[mesh.ParentBone.Index] * propEnt.Spatial.World.Matrix;
						mesh.Draw();
					}
				}
				else
				{
					MeshEntity meshEnt = renderEntities[i].MeshEnt;
					Mesh mesh = meshEnt.Mesh;

					gbufferShader.World = meshEnt.Spatial.World.Matrix;

					device.Indices = mesh.IndexBuffer;
					device.SetVertexBuffers(mesh.Buffers);

					foreach (EffectPass pass in gbufferShader.Effect.CurrentTechnique.Passes)
					{
						pass.Apply();

						device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, mesh.VertCount, 0, mesh.PrimitiveCount);
					}
				}
			}
		}

		/// <summary>
		/// Debug views draw a target into a 128-pixel square at the top-left, then clear texture
		/// slot 0 and restore LinearWrap so the target is not left bound as a texture.
		/// </summary>
		public void DebugRenderShadowMap()
		{
			m_spriteBatch.Begin( SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.PointClamp, null, null ); 
			m_spriteBatch.Draw(m_shadowMap, new Rectangle(0, 0, ReflectBufferSize, ReflectBufferSize), Color.White);
			m_spriteBatch.End();
			
			this.GameManager.GraphicsDevice.Textures[0] = null;
			this.GameManager.GraphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;
		}
		
		public void DebugRenderReflection()
		{
			m_spriteBatch.Begin( SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.PointClamp, null, null ); 
			m_spriteBatch.Draw(m_bufferReflection, new Rectangle(0, 0, ReflectBufferSize, ReflectBufferSize), Color.White);
			m_spriteBatch.End();
			
			this.GameManager.GraphicsDevice.Textures[0] = null;
			this.GameManager.GraphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;
		}
		
		public void DebugRenderGBuffer()
		{
			m_spriteBatch.Begin( SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.PointClamp, null, null ); 
			m_spriteBatch.Draw(m_gBuffer, new Rectangle(0, 0, ReflectBufferSize, ReflectBufferSize), Color.White);
			m_spriteBatch.End();
			
			this.GameManager.GraphicsDevice.Textures[0] = null;
			this.GameManager.GraphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;
		}

        /// <summary>
        /// Draws the queued sprites and then the text in one SpriteBatch, sorted back to front by
        /// Depth with non-premultiplied blending; positions, scales and origins arrive as fractions
        /// of the viewport or texture and are converted to pixels here.
        /// </summary>
        public void RenderSprites( ref Viewport viewport )
        {
			int spriteCount = m_spriteList.Count;
			int textCount = m_screenTextList.Count;
			
			if ( spriteCount > 0 || textCount > 0 )
			{
				m_spriteBatch.Begin(SpriteSortMode.BackToFront, BlendState.NonPremultiplied, SamplerState.AnisotropicClamp, DepthStencilState.None, RasterizerState.CullNone);
			
				Vector2 vpSize = new Vector2( viewport.Width, viewport.Height );
				TextureManager	textureManager = this.GameManager.Textures;
				
				for (int i = 0; i < spriteCount; ++i)
				{
					ScreenSprite sprite = m_spriteList[i];
					
					Texture2D tex = textureManager.Get( sprite.Texture );		
					float sscaley;
					// Y scale follows the viewport height by default; with CorrectAspect it
					// follows the viewport width, as X does, keeping the texture's proportions.
					// With a 1280x720 viewport, a 256x128 texture and Scale (0.2, 0.1), X is 1.0
					// and Y is 0.5625, or 0.5 with CorrectAspect.
					if (!sprite.CorrectAspect)
					{
						sscaley = sprite.Scale.Y * vpSize.Y / (float)tex.Height;
					}
					else
					{
						sscaley = sprite.Scale.Y * vpSize.X / (float)tex.Width;	
					}
					
					Vector2 sscale = new Vector2 { X = sprite.Scale.X * vpSize.X / (float)tex.Width, Y = sscaley };
					// Origin is a fraction of texture size: (0.5, 0.5) on a 256x128 texture pivots
					// at (128, 64).
					Vector2 sorig = new Vector2 { X = sprite.Origin.X * (float)tex.Width, Y = sprite.Origin.Y * (float)tex.Height };
					Vector2 spos = sprite.Position * vpSize;
					
					m_spriteBatch.Draw( tex, spos, null, sprite.Tint, sprite.Rotation, sorig, sscale, sprite.Effect, sprite.Depth );
				}
				
				FontManager fontManager = this.GameManager.Fonts;
				
				for (int i = 0; i < textCount; ++i)
				{
					ScreenText text = m_screenTextList[i];
					
					Microsoft.Xna.Framework.Graphics.SpriteFont font = fontManager.Get( text.Font );
					
					bool proportional = text.Proportional;
					
					StringBuilder sb = text.Text;
					
					// Empty text is skipped before any measuring or drawing.
					if (sb.Length == 0)
						continue;
					
					Vector2 tmeas;
					
					// The measurement is cached in TextSize; when RecalculateSize is false the
					// stored size is used as it is.
					if (text.RecalculateSize == true)
					{
						tmeas = font.MeasureString( sb );
						text.TextSize = tmeas;
					}
					else
					{
						tmeas = text.TextSize;
					}
					
					Vector2 tscale = text.Scale * vpSize;
					// This scale stretches the measured text to the requested fraction of the
					// viewport: Scale (0.5, 0.1) on 1280x720 asks for 640x72, so text measuring
					// 160x36 gets (4, 2).
					Vector2 scaleAspect = tscale / tmeas;
					
					// Proportional text only lowers X to match Y, so the (4, 2) case becomes (2,
					// 2); Y is never reduced.
					if (proportional)
					{
						if (scaleAspect.X > scaleAspect.Y)
						{
							scaleAspect.X = scaleAspect.Y;
						}
					}
					
					Vector2 morig;
					morig = new Vector2();
					
					// Center pivots on the middle of the text and Right on its right edge with the
					// top kept; otherwise the pivot is the top-left corner.
					if (text.Center == true)
					{
						morig.X = tmeas.X * 0.5f;
						morig.Y = tmeas.Y * 0.5f;
					}
					else if (text.Right == true)
					{
						morig.X = tmeas.X;
					}
					
					Vector2 tpos = text.Position * vpSize;
					// The shadow copy sits one pixel right and down, takes the text's alpha and
					// gets a slightly larger depth, so back-to-front sorting draws it beneath the
					// text.
					if (text.Shadow == true)
					{
						Color shadowColor = text.ShadowColor;
						shadowColor.A = text.Tint.A;
						Vector2 shadowOffset = new Vector2 { X = 1, Y = 1 };
						
						m_spriteBatch.DrawString( font, sb, (tpos+shadowOffset), shadowColor, 
											text.Rotation, morig, scaleAspect, text.Effect, text.Depth + 0.0002f );
					}
					
					m_spriteBatch.DrawString( font, sb, tpos, text.Tint, 
											text.Rotation, morig, scaleAspect, text.Effect, text.Depth );
				}
				
				
				// End submits the batch; when both queues are empty no batch is begun or ended.
				m_spriteBatch.End();
			}
        }
	}
}
