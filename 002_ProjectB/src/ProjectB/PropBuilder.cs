/*
 * Drives a prop placement editor over a shared PropWorld. The constructor groups every Visible or
 * Design prop by its category string into a list sorted by name. A provisional entity previews the
 * selected prop at a given position. Next/Previous Prop and Category step through the grouping,
 * Update tints the preview and the prop in delete range each frame, and PlaceProp or
 * DeleteClosestProp change the world and record an undo entry. A short slam animation blocks
 * selection, placement, deletion, undo and redo until Update finishes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using Microsoft.Xna.Framework;

namespace ProjectB
{
    public class PropBuilder
    {
        // Maximum distance that a prop can be deleted
        private const float MaxDeleteDistance = 10.0f;

        // Time for the blinking of the selected cursor to change
        private const float BlinkTimeMax = 1.0f;


        // A category of props
        public enum PropType
        {
            None,
            Other,
            Roads,
            Signs,
            Vehicles,
            Commercial,
            Industry,
            Public,
            Telephone,
            Electric,
            Shrub,
            Tree,
            Rock,
        }

        /// <summary>
        /// The undo and redo queues hold only the kind of action. The entity involved is taken from
        /// the end of m_deletedEntityList or from the end of the world list.
        /// </summary>
        private enum UndoType
        {
            Add,
            Delete
        }

        /// <summary>
        /// Orders category groups by name using string.CompareTo, which is culture-sensitive.
        /// </summary>
        public struct CompareKeys : IComparer< KeyValuePair< string, List< Handle< Prop > > > >
        {
            public int Compare( KeyValuePair<string, List<Handle<Prop>>> x, KeyValuePair<string, List<Handle<Prop>>> y)
            {
                return x.Key.CompareTo(y.Key);
            }
        }

        // Member variables
        private List<KeyValuePair<string, List<Handle<Prop>>>>   m_placeablePropList;
        /// <summary>
        /// Total number of placeable props across all categories; PropSelectPosition divides by it.
        /// </summary>
        private int                                     m_propTypeCount;

        // Reference to the prop world
        private PropWorld           m_propWorld;

        // Deleted entities
        private List<PropEntity>    m_deletedEntityList;

        // Undo list
        private Deque<UndoType>     m_undoQueue;

        // Redo list
        private Deque<UndoType>     m_redoQueue;

        /// <summary>
        /// m_selectedCategory indexes m_placeablePropList, m_selectedProp the prop within that
        /// category, and m_selectedPropAbsolute the running position over all props that
        /// PropSelectPosition reports.
        /// </summary>
        private int                 m_selectedCategory;
        private int                 m_selectedProp;
        private int                 m_selectedPropAbsolute;
        /// <summary>
        /// Preview entity. PlaceProp adds a new entity copied from it rather than adding this one.
        /// </summary>
        private PropEntity          m_provisionalProp;

        /// <summary>
        /// Slam state: the entity being dropped, its start 50 units above its resting position,
        /// elapsed time, and m_notAnimating, which is false while a slam runs.
        /// </summary>
        private PropEntity          m_animatingProp;
        private Vector3             m_startAnimationPosition;
        private Vector3             m_finalAnimationPosition;
        private bool                m_notAnimating;
        private float               m_propSlamAnimationTime;

        /// <summary>
        /// Tints for a blocked preview, for props overlapping it, for the prop in delete range, and
        /// for the two ends of the idle blink.
        /// </summary>
        public readonly Vector4 UnplacableColor = new Vector4(0.2f, 0.2f, 0.2f, 0.5f);
        public readonly Vector4 BlockerColor = new Vector4(0.6f, 0.6f, 0.5f, 0.5f);
        public readonly Vector4 DeleteColor = new Vector4(0.6f, 0.1f, 0.1f, 0.5f);
        public readonly Vector4 SelectColor = new Vector4(0.5f, 0.5f, 0.5f, 0.8f);

        public readonly Vector4 SelectColor2 = new Vector4(0.5f, 0.6f, 0.5f, 0.5f);

        /// <summary>
        /// Blink direction and elapsed time, used to lerp between SelectColor and SelectColor2.
        /// </summary>
        private bool                m_colorForward;
        private float               m_colorTime;

        // Populate the PlaceableList
        public PropBuilder( GameManager game, PropWorld propWorld )
        {
            // Get the number of prop types
            m_propTypeCount = 0;

            m_propWorld = propWorld;

            // Get the categories
            m_placeablePropList = new List<KeyValuePair<string, List<Handle<Prop>>>>();
            
            // List of deleted entities
            m_deletedEntityList = new List<PropEntity>( 10 );
            m_undoQueue = new Deque<UndoType>(20);
            m_redoQueue = new Deque<UndoType>(20);

            // Populate prop list
            PopulateAvailableProps( game.Props, game.Strings );

            m_selectedCategory = 0;
            m_selectedProp = 0;
            // Requires at least one placeable prop; with none, m_placeablePropList[0] throws.
            m_provisionalProp = new PropEntity(m_placeablePropList[0].Value[0], game);

            m_provisionalProp.Tint = SelectColor;
            m_notAnimating = true;
            m_propSlamAnimationTime = 0.0f;

            // Transient variables
            m_startAnimationPosition = new Vector3();
            m_finalAnimationPosition = new Vector3();

            m_colorForward = false;
            m_colorTime = 0.0f;

            // Set last, but everything above takes game directly. NextProp, PlaceProp and the rest
            // read this property.
            Game = game;
        }

        /// <summary>
        /// Finds each prop's group by linear search over the existing groups. Props of any other
        /// usage are left out of the editor.
        /// </summary>
        private void PopulateAvailableProps( PropManager propManager, StringManager strings )
        {
            int placeableCount = 0;

            List<Handle<Prop>> propList = propManager.GetList();
            int propCount = propList.Count;
            for ( int i = 0; i < propCount; i++ )
            {
                // Get prop
                Prop prop = propManager.Get( propList[i] );

                if ( (prop.Type == Prop.PropUsage.Visible) || ( prop.Type == Prop.PropUsage.Design) )
                {
                    // Get the name
                    string categoryName = strings.Get(prop.Category);

                    // See if the set exist or not
                    bool found = false;
                    foreach ( var pair in m_placeablePropList )
                    {
                        // Add unique strings only
                        if (pair.Key.CompareTo(categoryName) == 0)
                        {
                            placeableCount++;
                            pair.Value.Add(propList[i]);
                            found = true;
                            break;
                        }
                    }

                    if ( found == false )
                    {
                        // Create the new definition
                        KeyValuePair<string, List<Handle<Prop>>> newSet = new KeyValuePair<string, List<Handle<Prop>>>(categoryName, new List<Handle<Prop>>(10));
                        newSet.Value.Add(propList[i]);
                        placeableCount++;

                        // Add to the type list
                        m_placeablePropList.Add(newSet);
                    }
                }
            }

            // Make categories
            m_placeablePropList.Sort( default(CompareKeys) );

            // Add to the number of prop types
            m_propTypeCount += placeableCount;
        }

        // Update world from this, do it and return
        public PropEntity SelectedProp
        {
            get { return m_provisionalProp; }
        }

        // Return from 0 to 1
        public float PropSelectPosition()
        {
            // Uses 1 when no props exist to avoid dividing by zero. For example, absolute position
            // 5 of 20 props gives 0.25.
            int propCount = m_propTypeCount;
            if ( propCount <= 0 )
            {
                propCount = 1;
            }

            return ( (float)m_selectedPropAbsolute / (float)propCount );
        }

        // back      right    forward   left
        // previous  previous next      next

        // Change current prop
        public void NextProp()
        {
            // Stepping past the end of a category calls NextCategory, which moves to the first
            // prop of the next category and updates the preview. Wrapping back to category 0
            // resets the absolute position to 0.
            if (m_notAnimating == true)
            {
                m_selectedProp++;

                int propSetCount = m_placeablePropList[m_selectedCategory].Value.Count;

                // Wrap part?
                if (m_selectedProp >= propSetCount)
                {
                    NextCategory();

                    // Check if we are at the begining of the prop list
                    if (m_selectedCategory == 0)
                    {
                        m_selectedPropAbsolute = 0;
                    }
                    else
                    {
                        m_selectedPropAbsolute++;
                    }
                }
                else
                {
                    m_provisionalProp.UpdateProp(m_placeablePropList[m_selectedCategory].Value[m_selectedProp], Game);
                    m_selectedPropAbsolute++;
                }
            }
        }

        /// <summary>
        /// Wraps from the last category to the first and always selects that category's first prop.
        /// It does not change m_selectedPropAbsolute itself.
        /// </summary>
        public void NextCategory()
        {
            if (m_notAnimating == true)
            {
                m_selectedCategory++;
                int categoryCount = m_placeablePropList.Count;

                // Wrap
                if (m_selectedCategory >= categoryCount)
                {
                    m_selectedCategory = 0;
                }

                m_selectedProp = 0;
                m_provisionalProp.UpdateProp(m_placeablePropList[m_selectedCategory].Value[m_selectedProp], Game);
            }
        }

        /// <summary>
        /// Stepping before the first prop calls PreviousCategory, which selects the last prop of
        /// the new category and updates the preview.
        /// </summary>
        public void PreviousProp()
        {
            if (m_notAnimating == true)
            {
                m_selectedProp--;

                int propSetCount = m_placeablePropList[m_selectedCategory].Value.Count;

                // Wrap part?
                if (m_selectedProp < 0)
                {
                    PreviousCategory();

                    int propSetCount2 = m_placeablePropList[m_selectedCategory].Value.Count;

                    // Check if we are at the begining of the prop list
                    if (m_selectedCategory == ( m_placeablePropList.Count-1) )
                    {
                        // For example, with categories of 2, 3 and 1 props (total 6), stepping
                        // back from category 0 prop 0 wraps to category 2 and sets the absolute
                        // position to 5.
                        m_selectedPropAbsolute = m_propTypeCount - 1;
                    }
                    else
                    {
                        m_selectedProp = propSetCount2 - 1;
                        m_selectedPropAbsolute--;
                    }
                }
                else
                {
                    m_provisionalProp.UpdateProp(m_placeablePropList[m_selectedCategory].Value[m_selectedProp], Game);
                    m_selectedPropAbsolute--;
                }
            }
        }

        /// <summary>
        /// Wraps from the first category to the last and selects its last prop, so walking
        /// backwards visits props in reverse order.
        /// </summary>
        public void PreviousCategory()
        {
            if (m_notAnimating == true)
            {
                m_selectedCategory--;
                int categoryCount = m_placeablePropList.Count;

                if (m_selectedCategory < 0)
                {
                    m_selectedCategory = categoryCount - 1;
                }

                int propSetCount = m_placeablePropList[m_selectedCategory].Value.Count;
                m_selectedProp = propSetCount - 1;

                m_provisionalProp.UpdateProp(m_placeablePropList[m_selectedCategory].Value[m_selectedProp], Game);
            }
        }

        /// <summary>
        /// Looks up the preview's category and name strings through the game's prop and string
        /// managers.
        /// </summary>
        public void GetPropData(out string category, out string name)
        {
            category    = Game.Strings.Get(Game.Props.Get(m_provisionalProp.Prop).Category);
            name        = Game.Strings.Get(Game.Props.Get(m_provisionalProp.Prop).Name);
        }

        /// <summary>
        /// Ignored while a slam runs.
        /// </summary>
        public void UpdateSelectedProp(ref Vector3 position, ref Quaternion quat)
        {
            if (m_notAnimating == true)
            {
                m_provisionalProp.Spatial.Position = position;
                m_provisionalProp.Spatial.Rotation = quat;
            }
        }

        /// <summary>
        /// Returns the world index of the nearest prop within radius, or -1. The bound shrinks to
        /// each hit, and because of &gt;=, a prop at exactly the radius counts and a later prop at
        /// equal distance wins a tie.
        /// </summary>
        public int FindClosestProp(ref Vector3 position, float radius)
        {
            int index = -1;
            float radSq = radius*radius;
            int propCount = m_propWorld.Count;
            List<PropEntity> props = m_propWorld.PropEntities;

            for ( int i = 0; i < propCount; i++ )
            {
                PropEntity p = props[ i ];
                float distSq = (p.Spatial.Position - position).LengthSquared();

                // if within radius
                if (radSq >= distSq)
                {
                    index = i;
                    radSq = distSq;
                }
            }

            return index;
        }

        public PropEntity DeleteClosestProp(ref Vector3 position)
        {
            int propCount = m_propWorld.Count;

            // See if there is a prop within the delete radius
            int index = FindClosestProp(ref position, MaxDeleteDistance);
            PropEntity deletedProp = null;

            if (m_notAnimating == true)
            {
                List<PropEntity> props = m_propWorld.PropEntities;
                if (index != -1)
                {
                    StartSlam(m_provisionalProp);
                    // Store the prop in an undo list
                    deletedProp =  props[index];
                    // Kept so that undo can add the entity back. It goes to the end of the world
                    // list, not to its old index.
                    m_deletedEntityList.Add(deletedProp);

                    // remove it from the prop world, swap it with last and decrement count
                    props[index] = props[propCount - 1];
                    // The last prop moves into the freed slot, so world indices, and the order
                    // later exported by PropWorld, change.
                    props.RemoveAt(propCount - 1);

                    m_undoQueue.PushBack(UndoType.Delete);

                    // StartSlam keeps only the entity it was last given, so this call makes
                    // deletedProp the animated entity.
                    StartSlam(deletedProp);
                }
            }

            return deletedProp;
        }

        /// <summary>
        /// The preview counts as blocked only when another prop's position lies within 0.1 units of
        /// it (0.01 squared); shapes and sizes are ignored. Every non-blocking prop is reset to the
        /// neutral tint, so tints set before this call are overwritten.
        /// </summary>
        public bool PropBlockedUpdate()
        {
            // Check if prop intersects with other props
            bool ret = false;

            // Colors props that would intersect with this prop
            int propCount = m_propWorld.Count;
            List<PropEntity> props = m_propWorld.PropEntities;
            Vector3 selectPos = m_provisionalProp.Spatial.Position;

            for (int i = 0; i < propCount; i++)
            {
                PropEntity p = props[i];

                // Magic number - Underlapping/Overlapping
                if (Vector3.DistanceSquared(p.Spatial.Position, selectPos) < 0.01f )
                {
                    p.Tint = BlockerColor;
                    ret = true;
                }
                else
                {
                    p.Tint = new Vector4(0.5f, 0.5f, 0.5f, 1.0f);
                }
            }

            return ret;
        }

        /// <summary>
        /// Puts every world prop back to the neutral tint, clearing blocker and delete highlights.
        /// </summary>
        public void PropUpdateEnd()
        {
            // Colors props that would intersect with this prop
            List<PropEntity> props = m_propWorld.PropEntities;
            int propCount = m_propWorld.Count;

            for ( int i = 0; i < propCount; i++ )
            {
                PropEntity p = props[i];
                p.Tint = new Vector4(0.5f, 0.5f, 0.5f, 1.0f);
            }
        }

        /// <summary>
        /// Adds a new entity that shares the preview's prop handle, local transform and intensity.
        /// Returns false while animating, when blocked, or when the world is full.
        /// </summary>
        public bool PlaceProp()
        {
            // Check if can be placed
            if (m_notAnimating == true)
            {
                if (false == PropBlockedUpdate())
                {
                    // Add the prop
                    Handle<Prop> propHandle = m_provisionalProp.Prop;
                    PropEntity propEntity = new PropEntity(propHandle, Game);

                    propEntity.Spatial.Local = m_provisionalProp.Spatial.Local;
                    propEntity.Intensity = m_provisionalProp.Intensity;

                    StartSlam(propEntity );

                    if (false == m_propWorld.Add(propEntity))
                    {
                        return false;
                    }

                    // Throw away the prop that was deleted (if any), and its undo, for this last placement
                    m_deletedEntityList.Clear();
                    // After a placement, the undo queue holds only this Add, and previously
                    // deleted entities are discarded.
                    m_undoQueue.Clear();
                    m_undoQueue.PushBack(UndoType.Add);

                    return true;
                }
            }

            return false;
        }

        public float Intensity
        {
            get { return m_provisionalProp.Intensity; }
        }

        /// <summary>
        /// No upper bound, and no check for a running slam.
        /// </summary>
        public void IntesnityIncrement()
        {
            m_provisionalProp.Intensity += 0.1f;
        }

        /// <summary>
        /// Floors at 0.1: any result at or below 0.01 becomes 0.1. For example, 0.1 - 0.1 = 0
        /// becomes 0.1.
        /// </summary>
        public void IntesnityDecrement()
        {
            float intensity =  m_provisionalProp.Intensity - 0.1f;
            if ( intensity <= 0.01f )
            {
                intensity = 0.1f;
            }

            m_provisionalProp.Intensity = intensity;
        }

        /// <summary>
        /// Undoing a Delete re-adds the most recently deleted entity at the end of the world list
        /// and pushes Add on the redo queue. Undoing an Add removes the last world entry, parks it
        /// in m_deletedEntityList and pushes Delete on the redo queue.
        /// </summary>
        public void UndoPropPlacement()
        {
            // Add or delete
            if (m_notAnimating == true)
            {
                if (m_undoQueue.Count > 0)
                {
                    if (m_undoQueue.PeekBack() == UndoType.Delete)
                    {
                        m_undoQueue.PopBack();
                        m_redoQueue.PushBack(UndoType.Add);

                        int lastIndex = m_deletedEntityList.Count;
                        if (lastIndex > 0)
                        {
                            m_propWorld.Add(m_deletedEntityList[lastIndex - 1]);
                            m_deletedEntityList.RemoveAt(lastIndex - 1);
                        }
                    }
                    else if (m_undoQueue.PeekBack() == UndoType.Add)
                    {
                        m_undoQueue.PopBack();
                        m_redoQueue.PushBack(UndoType.Delete);

                        // Removes the world's last entry, which is the placed prop only if nothing
                        // else was appended after it.
                        int lastIndex = m_propWorld.Count;
                        if (lastIndex > 0)
                        {
                            m_deletedEntityList.Add(m_propWorld.PropEntities[lastIndex - 1]);
                            m_propWorld.PropEntities.RemoveAt(lastIndex - 1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works over the redo queue. A Delete entry re-adds the last parked entity and pushes Add
        /// for undo. An Add entry removes the last world prop, parks it, and pushes Delete for
        /// undo.
        /// </summary>
        public void RedoPropPlacement()
        {
            // Add or delete
            if (m_notAnimating == true)
            {
                if (m_redoQueue.Count > 0)
                {
                    if (m_redoQueue.PeekBack() == UndoType.Delete)
                    {
                        m_redoQueue.PopBack();
                        m_undoQueue.PushBack(UndoType.Add);

                        int lastIndex = m_deletedEntityList.Count;
                        if (lastIndex > 0)
                        {
                            m_propWorld.Add(m_deletedEntityList[lastIndex - 1]);
                            m_deletedEntityList.RemoveAt(lastIndex - 1);
                        }
                    }
                    else if (m_redoQueue.PeekBack() == UndoType.Add)
                    {
                        m_redoQueue.PopBack();
                        m_undoQueue.PushBack(UndoType.Delete);

                        int lastIndex = m_propWorld.Count;
                        if (lastIndex > 0)
                        {
                            m_deletedEntityList.Add(m_propWorld.PropEntities[lastIndex - 1]);
                            m_propWorld.PropEntities.RemoveAt(lastIndex - 1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fraction of PropWorld.MaxCapacity in use, from 0 to 1.
        /// </summary>
        public float FillPercent()
        {
            return m_propWorld.FillPercent();
        }

        // Set heights of props based on intersection of the terrain, assuming terrain has changed
        public void UpdatePropHeights(Terrain terrain, Vector3 position)
        {
            // Only props within 128 units of position (128 squared is 16384) are clamped to the
            // terrain, and nothing happens during a slam.
            if (m_notAnimating == true)
            {
                // Approximation, part of the terrain use for the performance gain
                const float radSq = 16384.0f;

                // Colors props that would intersect with this prop
                int propCount = m_propWorld.Count;
                List<PropEntity> props = m_propWorld.PropEntities;

                for (int i = 0; i < propCount; i++)
                {
                    PropEntity p = props[i];
                    Vector3 posVec = p.Spatial.Position;

                    float distSq;
                    Vector3.DistanceSquared(ref posVec, ref position, out distSq);
                    if (distSq <= radSq)
                    {
                        terrain.ClampToTerrain(ref posVec, out posVec);
                        p.Spatial.Position = posVec;
                    }
                }
            }
        }

        /// <summary>
        /// When idle, moves the preview to position, tints it, and highlights the nearest prop in
        /// delete range. During a slam, only the animation advances.
        /// </summary>
        public void Update( RunTime runTime, Vector3 position, Quaternion quat )
        {
            if ( m_notAnimating == true )
            {
                m_provisionalProp.Spatial.Position = position;
                m_provisionalProp.Spatial.Rotation = quat;

                bool blocked = PropBlockedUpdate();
                float timeMax = BlinkTimeMax;
                if (blocked == true)
                {
                    timeMax *= 0.5f;
                }

                // Animate the lerp value, between blocked and free colors
                if ( m_colorForward == true )
                {
                    m_colorTime += runTime.FrameTime;
                    if ( m_colorTime >= timeMax)
                    {
                        m_colorTime = timeMax;
                        m_colorForward = false;
                    }
                }
                else
                {
                    m_colorTime -= runTime.FrameTime;
                    if ( m_colorTime <= 0.0f )
                    {
                        m_colorTime = 0.0f;
                        m_colorForward = true;
                    }
                }

                // Normalised to 0..1, then squared. For example, 0.5 s of a 1 s blink gives 0.25.
                float colorTime = m_colorTime / timeMax;
                colorTime *= colorTime;

                // If inercepting with prop
                if (blocked == true)
                {
                    m_provisionalProp.Tint = UnplacableColor;
                }
                else
                {
                    m_provisionalProp.Tint = Vector4.Lerp(SelectColor, SelectColor2, colorTime);
                }

                // See if there is a prop within the delete radius
                int index = FindClosestProp(ref position, MaxDeleteDistance);
                if (index >= 0)
                {
                    // Set after PropBlockedUpdate has reset all tints, so this highlight stays for
                    // the frame.
                    m_propWorld.PropEntities[index].Tint = DeleteColor;
                }
            }
            else
            {
                // The slam lasts 0.2 seconds; after that, EndSlam puts the entity at its resting
                // position.
                float animTime = m_propSlamAnimationTime + runTime.FrameTime;

                if (animTime < 0.2f)
                {
                    // Animate prop, lerp from up position to normal position
                    m_propSlamAnimationTime = animTime;

                    // 0.2f - 0, need to transform 1 - 0
                    animTime = 1.0f - (animTime * 5.0f);

                    // animTime falls from 1 to 0, and cubing it makes the drop fast at first and
                    // slow near the end. At 0.1 s the factor is 0.5 cubed = 0.125, so the prop is
                    // 6.25 units above rest.
                    m_animatingProp.Spatial.Position = Vector3.Lerp(m_finalAnimationPosition, m_startAnimationPosition, animTime * animTime * animTime);
                }
                else
                {
                    EndSlam();
                }
            }
        }

        /// <summary>
        /// Records the entity's current position as its resting place, raises the start 50 units on
        /// Z, and blocks editing until EndSlam. The preview is made fully transparent meanwhile.
        /// </summary>
        public void StartSlam(PropEntity entity)
        {
            m_animatingProp = entity;
            Vector3 position = entity.Spatial.Position;
            m_finalAnimationPosition = position;
            entity.Spatial.Position = position;

            position.Z += 50.0f;
            m_startAnimationPosition = position;
            m_propSlamAnimationTime = 0.0f;

            m_notAnimating = false;
            m_provisionalProp.Tint = new Vector4(0.0f, 0.0f, 0.0f, 0.0f);
        }

        /// <summary>
        /// Called from Update once 0.2 s have passed. The preview tint comes back on the next idle
        /// Update.
        /// </summary>
        public void EndSlam()
        {
            m_animatingProp.Spatial.Position = m_finalAnimationPosition;
            m_animatingProp = null;
            m_propSlamAnimationTime = 0.0f;
            m_notAnimating = true;
        }

        public GameManager Game { get; set; }
    }
}
