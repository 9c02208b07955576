/*
 * Keeps a kite's motion, rotation, mood and anchor state and copies it to and from the plain
 * KiteData struct. ExportData writes the entity position and these fields into a caller's struct.
 * ImportData reads them back and rebuilds the entity rotation from the three axis quaternions. It
 * does nothing when the struct's Set flag is false. The static handles name the prop and material
 * assets per mood, and two properties give speed and anchor distance as fractions clamped to 0..1.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    /// <summary>
    /// A structure specis small serializable data about the kite
    /// </summary>
    public struct KiteData
    {
        /// <summary>
        /// A default KiteData has Set false, so ImportData ignores a struct that neither the
        /// constructor nor ExportData has filled.
        /// </summary>
        public bool Set;
        public Vector3 Position;
        public Vector3 Velocity;
        public Vector3 Acceleration;
        public Quaternion RotX;
        public Quaternion RotY;
        public Quaternion RotZ;
        /// <summary>
        /// Holds the Kite.Moods value cast to int; ImportData casts it back to the enum.
        /// </summary>
        public int Mood;
        public bool Anchored;
        public int AnchorIndex;
        public float AnchorDistance;
        public bool Taut;

        public KiteData(
            Vector3 position)
        {
            this.Set = true;
            this.Position = position;
            this.Velocity = new Vector3();
            this.Acceleration = new Vector3();
            this.RotX = Quaternion.Identity;
            this.RotY = Quaternion.Identity;
            // Only the Z rotation starts away from identity, at the shared starting quarter turn.
            this.RotZ = StartRot;
            this.Mood = (int)Kite.Moods.Happy;
            this.Anchored = false;
            this.AnchorIndex = 0;
            this.AnchorDistance = 0;
            this.Taut = false;
        }

        /// <summary>
        /// A quarter turn (pi/2) about the Z axis. The Kite constructor uses it too, so a new kite
        /// and a new KiteData start with the same Z rotation.
        /// </summary>
        public static readonly Quaternion StartRot = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathHelper.PiOver2);
    }

	/// <summary>
	/// Any data that controls how a kite is drawn.
	/// </summary>
	public class Kite
	{
        public static readonly Handle<Prop> KiteHappy = new Handle<Prop>("prp_kite_happy");
        public static readonly Handle<Prop> KiteSurprised = new Handle<Prop>("prp_kite_surprised");
        public static readonly Handle<Prop> KiteStraining = new Handle<Prop>("prp_kite_tired");
        public static readonly Handle<Prop> KiteBored = new Handle<Prop>("prp_kite_bored");
		public static readonly Handle<Material> KiteMatHappy = new Handle<Material>("mat_kite_happy");
		public static readonly Handle<Material> KiteMatSurprised = new Handle<Material>("mat_kite_surprised");
		public static readonly Handle<Material> KiteMatStraining = new Handle<Material>("mat_kite_tired");
		public static readonly Handle<Material> KiteMatBored = new Handle<Material>("mat_kite_bored");

		public PropEntity Entity;
        public Prop[] Props;

        public Vector3 Acceleration;
        public Vector3 Velocity;

        public Quaternion RotX;
        public Quaternion RotY;
        public Quaternion RotZ;

        public float MaxVelocity;
        public float MaxHeight;

        public enum Moods
        {
            Happy,
            Tired,
            Straining,
            Surprised,

            Adventurous,
            Bored,

            All
        }

        public Moods Mood;

        public bool Anchored;
        public int AnchorIndex;
        public float AnchorDistance;

        public bool AnchorInRange;
        public int AnchorInRangeIndex;
        public float AnchorInRangeDistance;

        public bool Taut;
        public bool TautCW;

        /// <summary>
        /// Constructs a kite.
        /// </summary>
        /// <param name="game">The game the kite is from.</param>
		public Kite(GameManager game)
		{
            Entity = new PropEntity( KiteHappy, game );
            // Six slots are allocated here but not filled.
            Props = new Prop[6];

            Acceleration = new Vector3();
            Velocity = new Vector3();
            // Starts as Adventurous, while a new KiteData starts as Happy.
            Mood = Moods.Adventurous;
            // A quaternion with a zero vector part and w of 1 is the identity rotation.
            RotX = new Quaternion(new Vector3(), 1.0f);
            RotY = new Quaternion(new Vector3(), 1.0f);
            RotZ = KiteData.StartRot;
            Anchored = false;
            AnchorIndex = 0;
            AnchorDistance = 0.0f;

            AnchorInRange = false;
            AnchorInRangeIndex = 0;
            AnchorInRangeDistance = 0;

            MaxVelocity = 5.0f;
            MaxHeight = 5.0f;

            Taut = false;
            TautCW = true;
		}

        /// <summary>
        /// AnchorInRange, its index and distance, and TautCW are not written. They keep the kite's
        /// own values across an export and import.
        /// </summary>
        public void ExportData(ref KiteData data)
        {
            data.Set = true;
            data.Position = this.Entity.Spatial.Position;

            data.Acceleration = this.Acceleration;
            data.Velocity = this.Velocity;
            data.RotX = this.RotX;
            data.RotY = this.RotY;
            data.RotZ = this.RotZ;
            data.Mood = (int)this.Mood;
            data.Anchored = this.Anchored;
            data.AnchorIndex = this.AnchorIndex;
            data.AnchorDistance = this.AnchorDistance;
            data.Taut = this.Taut;
        }

        public void ImportData(ref KiteData data)
        {
            if (!data.Set)
                return;


            this.Entity.Spatial.Position = data.Position;

            this.Acceleration = data.Acceleration;
            this.Velocity = data.Velocity;
            this.RotX = data.RotX;
            this.RotY = data.RotY;
            this.RotZ = data.RotZ;

            // The combined rotation is RotZ * (RotX * RotY). Quaternion multiplication is not
            // commutative, so reordering these changes the entity's orientation.
            Quaternion rotation = Quaternion.Multiply(RotX, RotY);
            rotation = Quaternion.Multiply(RotZ, rotation);

            this.Entity.Spatial.Rotation = rotation;

            this.Mood = (Moods)data.Mood;
            this.Anchored = data.Anchored;
            this.AnchorIndex = data.AnchorIndex;
            this.AnchorDistance = data.AnchorDistance;
            Taut = data.Taut;
        }

        /// <summary>
        /// The percentage of max velocity the kite is moving at.
        /// </summary>
        public float VelocityPercent
        {
            get
            {
                // For example, a speed of 2.5 with MaxVelocity 5 gives 0.5, and a speed of 7 is
                // clamped to 1.
                return MathUtil.Clamp(Velocity.Length() / this.MaxVelocity, 0.0f, 1.0f);
            }
            set
            {
                // A zero velocity has no direction to scale, so the setter then leaves it
                // unchanged. Otherwise the direction is kept and the length becomes MaxVelocity *
                // value, for example 5 * 0.5 = 2.5.
                if (Velocity.LengthSquared() > 0.0f)
                {
                    Velocity.Normalize();
                    Velocity *= MaxVelocity * value;
                }
            }
        }

        /// <summary>
        /// Boosts the kite in its current direction.
        /// </summary>
        /// <param name="percent">The percent to boost the kite from 0 to 1.</param>
        public void Boost(float percent)
        {
            // The boost direction is local +Y turned by the entity's current rotation. A percent
            // of 1 adds the full MaxVelocity, and nothing here caps the resulting speed.
            Vector3 dir = Vector3.Transform(Vector3.UnitY, Entity.Spatial.Rotation);
            Velocity += dir * (MaxVelocity * percent);
        }

        /// <summary>
        /// The percent of the max distance that the anchor is from the kite
        /// </summary>
        public float AnchorDistPercent
        {
            get
            {
                // Takes the ratio of AnchorDistance to KiteController.MaxAnchorDistance and clamps
                // it to 0..1.
                return MathUtil.Clamp(AnchorDistance / KiteController.MaxAnchorDistance, 0.0f, 1.0f);
            }
        }
	}
}
