using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB {
	/// <summary>
	/// Owns every world system. One constructor builds from saved WorldData and marks the game
	/// loaded; the other builds an empty, unloaded world.
	/// </summary>
	public class World {
		public bool GameLoaded;

		public Camera WorldCamera;

		#region World Components

		public WorldData WorldData;
		public TerrainGeometry TerrainGeometry;
		public Terrain Terrain;
		public PropWorld PropWorld;
		public TriggerManager Triggers;
		public KiteMooring Moorings;
		public WindSystem Wind;
		public GateSystem Gates;
		public GuideTargetSystem GuideTargets;

		public Kite Kite;
		public CinematicsOverlay Cinematics;

		public ParticleController Particles;
		public ParticleGeometry ParticleGeo;

		public ParticleController EnvParticles;
		public ParticleGeometry EnvParticleGeo;

		public PolytrailController Polytrails;
		public PolytrailGeometry PolytrailGeo;

		public ClothSystem Cloth;

		public BirdGuide Bird;

		#endregion

		#region Saving/Loading members

		/// <summary>
		/// Always reads through WorldData, so replacing WorldData (NewGame, GenerateNewWorld) also
		/// changes which metrics are used.
		/// </summary>
		public GameMetricData MetricData { get { return WorldData.MetricData; } }

		public float TimeScaleEnv;
		public float TimeScalePlayer;

		#endregion


		public World(GameManager game, WorldData data) {
			GameLoaded = true;

			WorldCamera = new Camera();

			WorldData = data;

			Terrain = new Terrain(game, ref WorldData.TerrainData);

			TerrainGeometry = new TerrainGeometry(game.Buffers);

			PropWorld = new PropWorld(game, ref data.PropWorldData);

			// Passing the metrics applies saved trigger dates right away, or resets the triggers
			// if the saved array has the wrong size.
			Triggers = new TriggerManager(game, WorldData.MetricData);

			Particles = new ParticleController(game);
			ParticleGeo = new ParticleGeometry(game.Buffers);

			EnvParticles = new ParticleController(game);
			EnvParticleGeo = new ParticleGeometry(game.Buffers);

			Polytrails = new PolytrailController(game);
			PolytrailGeo = new PolytrailGeometry(game.Buffers);

			Cloth = new ClothSystem(game.Buffers);

			Moorings = new KiteMooring();

			Wind = new WindSystem();

			Gates = new GateSystem();

			GuideTargets = new GuideTargetSystem();

			Kite = new Kite(game);

			Bird = new BirdGuide(game);

			Cinematics = new CinematicsOverlay();

			TimeScaleEnv = 1f;
			TimeScalePlayer = 1f;
		}

		public World(GameManager game) {
			// While false, SaveWorldToData does nothing, until GenerateNewWorld or
			// RebuildWorldFromData sets it.
			GameLoaded = false;

			WorldCamera = new Camera();

			WorldData = new WorldData();

			TerrainGeometry = new TerrainGeometry(game.Buffers);

			Terrain = new Terrain();

			PropWorld = new PropWorld(game);

			Triggers = new TriggerManager(game);

			Particles = new ParticleController(game);
			ParticleGeo = new ParticleGeometry(game.Buffers);

			EnvParticles = new ParticleController(game);
			EnvParticleGeo = new ParticleGeometry(game.Buffers);

			Polytrails = new PolytrailController(game);
			PolytrailGeo = new PolytrailGeometry(game.Buffers);

			Cloth = new ClothSystem(game.Buffers);

			Moorings = new KiteMooring();

			Wind = new WindSystem();

			Gates = new GateSystem();

			GuideTargets = new GuideTargetSystem();

			Bird = new BirdGuide(game);

			Cinematics = new CinematicsOverlay();

			Kite = new Kite(game);

			TimeScaleEnv = 1f;
			TimeScalePlayer = 1f;
		}

		public void GenerateNewWorld(GameManager game) {
			GameLoaded = true;

			Terrain.GenerateNewTerrain();

			PropWorld.Clear();

			Triggers.Reset();

			// A fresh metrics object replaces the old one. The SaveWorldToData call below then
			// exports the triggers into it, which sizes its TriggerDates array.
			WorldData.MetricData = new GameMetricData();

			Moorings.Reset();

			Wind.Reset();

			Gates.Reset();

			GuideTargets.Reset();

			// The reset systems are written to WorldData and then re-imported, so the live objects
			// and the stored data agree.
			SaveWorldToData();

			// Rebuild the world again from these new datum
			RebuildWorldFromData(game);

			TimeScaleEnv = 1f;
			TimeScalePlayer = 1f;
		}

		public void SaveWorldToData() {
			// No-op for an unloaded world, so empty default systems never overwrite WorldData.
			if (GameLoaded) {
				Terrain.ExportData(ref WorldData.TerrainData);

				PropWorld.ExportData(ref WorldData.PropWorldData);

				Triggers.ExportData(WorldData.MetricData);

				Kite.ExportData(ref WorldData.KiteData);

				Bird.ExportData(ref WorldData.BirdData);

				WorldData.TimeScale = TimeScaleEnv;
				WorldData.TimeScalePlayer = TimeScalePlayer;

				Gates.ExportData(ref WorldData.GateData);

				// Attempt a Garbage Collect
				GC.Collect();
			}
		}

		public void RebuildWorldFromData(GameManager game) {
			GameLoaded = true;

			// Build the Terrain geometry
			Terrain.ImportData(ref WorldData.TerrainData);
			// The geometry is rebuilt only after the height data is imported.
			TerrainGeometry.Update(Terrain);

			// Cleanup the PropWorld
			PropWorld.ImportData(ref WorldData.PropWorldData);


			// Moorings, wind and gates are derived from the props, so these calls must come after
			// PropWorld.ImportData.
			Moorings.SetMoorings(game, PropWorld);
			Wind.SetWindEntities(game, PropWorld);
			Gates.SetGates(game, PropWorld);

			// Import the game metrics for this game
			Triggers.ImportData(WorldData.MetricData);

			// Place the Kite
			Kite.ImportData(ref WorldData.KiteData);

			// Kept after SetGates, which builds the gates from the props.
			Gates.ImportData(ref WorldData.GateData);

			Bird.ImportData(ref WorldData.BirdData);

			// Nullify any anchors that are invalid
			GuideTargets.SetTargets(game, PropWorld);

			// An anchor survives only if its index still exists in the rebuilt mooring list. With
			// 3 anchors, index 3 becomes unanchored.
			Kite.Anchored = Kite.Anchored && (Kite.AnchorIndex < Moorings.Anchors.Count);

			TimeScaleEnv = WorldData.TimeScale;
			TimeScalePlayer = WorldData.TimeScalePlayer;

			Cinematics.Reset();

			// Attempt a Garbage Collect
			GC.Collect();
		}

		public void NewGame() {
			// Replaces only the stored data; the live systems keep their current state until a
			// rebuild.
			WorldData = new WorldData();
			Cinematics.Reset();
		}
	}

	/// <summary>
	/// Serializable snapshot of a world. A new instance holds the default start positions and a
	/// time scale of 1.
	/// </summary>
	public class WorldData {
		public DateTime LastSaveDate;

		public TerrainData TerrainData;
		public PropWorldData PropWorldData;
		public GameMetricData MetricData;
		public KiteData KiteData;
		public BirdData BirdData;
		public GateData GateData;

		public float TimeScale;
		public float TimeScalePlayer;

		public WorldData() {
			TerrainData = new TerrainData();
			PropWorldData = new PropWorldData();
			MetricData = new GameMetricData();
			// Default starting positions for the kite and the bird guide.
			KiteData = new KiteData(new Vector3(348, 444, 10));
			BirdData = new BirdData(new Vector3(345, 448, 20));
			GateData = new GateData();

			TimeScale = 1f;
			TimeScalePlayer = 1f;
		}
	}

	/// <summary>
	/// A placed prop instance. Its visual and collision bounds are derived from the prop's model.
	/// </summary>
	public class PropEntity {
		public Spatial Spatial;

		public BoundingCylinder Bound;
		public BoundingCylinder CollisionBound;

		public Handle<Prop> Prop;
		public Prop.PropUsage Type;

		public float ParticleTime;

		public Vector4 Tint;
		public Vector4 OutlineTint;
		public int UVsets;
		public float CullAlpha;
		public float Intensity;

		public PropEntity(Handle<Prop> prop, GameManager game) {
			// Copy over the prop handle
			Prop = prop;

			// Get a pointer to the prop.
			Prop p = game.Props.Get(prop);

			// Activate the new type
			Type = p.Type;

			// Get the model
			Model m = game.Models.Get(p.Model);

			// Create the transform
			Spatial = new Spatial();

			// Create the bounding sphere
			BoundingSphere bound = new BoundingSphere();
			// Only the first mesh is used, transformed by its parent bone. It is merged with a
			// default sphere (origin, radius 0), so the result also encloses the origin.
			if (m.Meshes.Count > 0) {
				BoundingSphere temp = m.Meshes[0].BoundingSphere;
				temp = temp.Transform(m.Meshes[0].ParentBone.Transform);
				BoundingSphere.CreateMerged(ref bound, ref temp, out bound);
			} else {
				// A model with no meshes gets a unit sphere at the origin.
				bound = new BoundingSphere(new Vector3(0, 0, 0), 1);
			}


			// Create a bounding cylinder from the sphere
			float radius = bound.Radius;
			// The cylinder's height and radius both equal the sphere radius.
			Bound = new BoundingCylinder(bound.Center, radius, radius);

			// Generate the collision bounds
			float collisionScaleXY = Bound.Radius * 0.25f;
			if (collisionScaleXY < 1f) { collisionScaleXY = 1f; }
			CollisionBound = new BoundingCylinder(Bound.Offset, Bound.Height * 0.25f, collisionScaleXY);


			Tint = new Vector4(0.5f, 0.5f, 0.5f, 1);
			OutlineTint = new Vector4(0, 0, 0, 0);

			CullAlpha = 1f;

			UVsets = 0;

			ParticleTime = 0f;

			Intensity = 1f;
		}

		/// <summary>
		/// Rebuilds the same state as the constructor. A new Spatial is created, so any earlier
		/// position, rotation or scale is discarded. CullAlpha is not reset.
		/// </summary>
		public void UpdateProp(Handle<Prop> prop, GameManager game) {
			// Copy over the prop handle
			Prop = prop;

			// Get a pointer to the prop.
			Prop p = game.Props.Get(prop);

			// Activate the new type
			Type = p.Type;

			// Get the model
			Model m = game.Models.Get(p.Model);

			// Create the transform
			Spatial = new Spatial();

			// Create the bounding sphere
			BoundingSphere bound = new BoundingSphere();
			if (m.Meshes.Count > 0) {
				BoundingSphere temp = m.Meshes[0].BoundingSphere;
				temp = temp.Transform(m.Meshes[0].ParentBone.Transform);
				BoundingSphere.CreateMerged(ref bound, ref temp, out bound);
			} else {
				bound = new BoundingSphere(new Vector3(0, 0, 0), 1);
			}

			// Create a bounding cylinder from the sphere
			float radius = bound.Radius;
			Bound = new BoundingCylinder(bound.Center, radius, radius);

			Tint = new Vector4(0.5f, 0.5f, 0.5f, 1);
			OutlineTint = new Vector4(0, 0, 0, 0);

			// Generate the collision bounds
			float collisionScaleXY = Bound.Radius * 0.25f;
			if (collisionScaleXY < 1f) { collisionScaleXY = 1f; }
			CollisionBound = new BoundingCylinder(Bound.Offset, Bound.Height * 0.25f, collisionScaleXY);

			UVsets = 0;

			ParticleTime = 0f;

			Intensity = 1f;
		}
	}

	public class PolytrailType {
		public Handle<Material> Material;

		public float ReleaseLife;
		public int ReleaseCountInitial;
		public float ReleaseRateMin, ReleaseRateMax;
		public float ReleaseParticleMin, ReleaseParticleMax;
		public float SectionLength;
		public int Nodes;

		public Vector3 EmissionRadius;
		public Vector3 Offset;
		public Quaternion Direction;
		public float AngleRandom;

		public float SpeedMin, SpeedMax;
		public float LifeTimeMin, LifeTimeMax;
		public float SizeMin, SizeMax;
		public Vector3 Acceleration;
		public float Turbulence;
		public float Drag;
		public float FadeIntensity;
		public float GrowthRate;
		public float RotationMin, RotationMax;
		public float RotationSpeedMin, RotationSpeedMax;

		public bool VelocityAligned;

		/// <summary>
		/// How much movement will cause an emission
		/// </summary>
		public float MovementEmission;

		public PolytrailType(ref PolytrailData data) {
			Material = new Handle<Material>(data.Material);

			ReleaseLife = data.ReleaseLife;
			ReleaseRateMin = data.ReleaseRate;

			Acceleration = data.Acceleration;
			Offset = data.Offset;

			// calculate the direction the revolution
			Vector3 direction = data.Direction;
			direction.Normalize();
			Direction = MathUtil.CreateRotation(ref direction, Vector3.UnitZ);

			// Converts degrees to radians: 90 gives π/2.
			AngleRandom = data.AngleRandom * (MathHelper.Pi / 180f);

			SpeedMax = data.SpeedMax;
			SpeedMin = data.SpeedMin;

			Turbulence = data.Turbulence;

			Drag = data.Drag;

			LifeTimeMax = data.LifeTimeMax;
			LifeTimeMin = data.LifeTimeMin;

			SectionLength = data.SectionLength;
			Nodes = data.Nodes;
			FadeIntensity = data.FadeIntensity;

			SizeMin = data.SizeMin;
			SizeMax = data.SizeMax;

			GrowthRate = data.GrowthRate;

			MovementEmission = data.MovementEmission;

			// A zero, negative or tiny value becomes a huge threshold, so movement practically
			// never triggers an emission.
			if (MovementEmission <= 0.0001f) {
				MovementEmission = 10000000f;
			}
		}
	}

	/// <summary>
	/// A Collection of Value Vectors stored in seperate arrays for optimal cache coherency.
	/// </summary>
	public class PolytrailGroup {
		/// <summary>
		/// How fast in 3D space the node is moving. Assumes objects have a mass of 1
		/// </summary>
		public Vector3[] Velocities;
		/// <summary>
		/// The 3D coordinates of the polytrail node
		/// </summary>
		public Vector3[] Positions;
		/// <summary>
		/// The scale of the polytrail node.
		/// </summary>
		public float[] Sizes;
		/// <summary>
		/// The time left for the node to exist before terimnating.
		/// </summary>
		public float[] LifeLeft;
		/// <summary>
		/// The maximum lifetime a node was spwned with. Used to lerp values from.
		/// </summary>
		public float[] LifeTimes;
		/// <summary>
		/// How opaque the node is.
		/// </summary>
		public float[] Opacities;

		/// <summary>
		/// Constructs a collection of Value Vectors.
		/// </summary>
		/// <param name="count">The length of each storage array</param>
		public PolytrailGroup(int count) {
			// All arrays share one index per node and must keep the same length.
			Velocities = new Vector3[count];
			Positions = new Vector3[count];
			Sizes = new float[count];
			LifeLeft = new float[count];
			LifeTimes = new float[count];
			Opacities = new float[count];
		}
	}

	public class PolytrailEntity {
		public Handle<PolytrailType> PolytrailTypeHandle;
		public PolytrailType PolytrailType;

		public bool Active;

		public Vector3 Offset;

		public Vector3 LastPosition;
		public Vector3 WindVelocity;

		public bool DieWithParent;
		/// <summary>
		/// How long left until the trail is done producing particles
		/// </summary>
		public float LifeTime;
		/// <summary>
		/// How long since the last particle was released.
		/// </summary>
		public float TimeSinceEmission;

		/// <summary>
		/// The index of the first node in the group
		/// </summary>
		public int StartIndex;
		/// <summary>
		/// The index of 1 past the end of the last valid node in the group
		/// </summary>
		public int EndIndex;
		/// <summary>
		/// The number of nodes active in the group
		/// </summary>
		public int NodeCount;
		/// <summary>
		/// The scale of the polytrail.
		/// </summary>
		public float Scale;

		/// <summary>
		/// The index to the active group
		/// </summary>
		public int GroupIndex;

		/// <summary>
		/// The tint for this polytrail
		/// </summary>
		public Vector4 Tint;

		/// <summary>
		/// The ParentSpatial in weak referrence form.
		/// </summary>
		private System.WeakReference m_parentSpatial;
		/// <summary>
		/// The TailSpatial in weak referrence form.
		/// </summary>
		private System.WeakReference m_tailSpatial;

		/// <summary>
		/// The Spatial attached to the parent trail.
		/// </summary>
		public Spatial ParentSpatial {
			// Target becomes null when the spatial is collected or was never set, so callers must
			// check for null.
			get { return (Spatial)m_parentSpatial.Target; }
			set { m_parentSpatial.Target = value; }
		}
		/// <summary>
		/// The Spatial attached to the tail of the particle.
		/// </summary>
		public Spatial TailSpatial {
			get { return (Spatial)m_tailSpatial.Target; }
			set { m_tailSpatial.Target = value; }
		}

		/// <summary>
		/// The bounding cylinder for this polytrail in space
		/// </summary>
		public BoundingCylinder Bound;

		/// <summary>
		/// How long since this polytrail was updated. Used for 
		/// frustum partitioning to re-calculate the bounding sphere
		/// </summary>
		public float TimeSinceLastUpdate;

		public PolytrailEntity(int group, int initialIndex, int endIndex) {
			Active = false;

			PolytrailTypeHandle = new Handle<PolytrailType>(0u);
			LastPosition = new Vector3();
			Offset = new Vector3();
			WindVelocity = new Vector3();
			DieWithParent = false;
			LifeTime = 0f;
			TimeSinceEmission = 0f;
			StartIndex = initialIndex;
			EndIndex = endIndex;
			NodeCount = 0;
			Scale = 1.0f;
			GroupIndex = group;

			Tint = new Vector4(0.5f, 0.5f, 0.5f, 1);

			// Weak references keep the trail from holding its parent and tail spatials alive.
			m_parentSpatial = new WeakReference(null);
			m_tailSpatial = new WeakReference(null);

			// Force initial partioning
			TimeSinceLastUpdate = 1f;
		}
	}
}
