/*
 * Holds the list of placed prop entities, capped at MaxCapacity, and converts it to and from
 * PropWorldData. Other classes read and change the list directly through PropEntities, and Add is
 * the only member here that enforces the cap. ExportData writes entities in list order, and
 * ImportData builds new entities from that array, replacing the current contents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace ProjectB
{
    public class PropWorld
    {
        public PropWorld(GameManager game)
        {
            Game = game;
            m_propEntityList = new List<PropEntity>( MaxCapacity );
        }

        /// <summary>
        /// Imports only when the data carries an entity array; otherwise the world starts empty.
        /// </summary>
        public PropWorld(GameManager game, ref PropWorldData data)
        {
            Game = game;
            m_propEntityList = new List<PropEntity>(MaxCapacity);

            if (data.PropEntities != null)
            {
                ImportData(ref data);
            }
        }

        public void Clear()
        {
            m_propEntityList.Clear();
        }

        public List<PropEntity> PropEntities
        {
            get { return m_propEntityList; }
        }

        public bool Add(PropEntity propEntity)
        {
            // Returns false without adding once MaxCapacity entities are held.
            if (m_propEntityList.Count < MaxCapacity)
            {
                m_propEntityList.Add(propEntity);
                return true;
            }
            return false;
        }

        public int Count
        {
            get { return m_propEntityList.Count; }
        }

        public float FillPercent()
        {
            return (float)m_propEntityList.Count / (float)MaxCapacity;
        }

        // Data fuctions
        public void ImportData( ref PropWorldData data )
        {
            // Requires data.PropEntities to be non-null; the constructor checks this before
            // calling. The loop adds entries without going through Add, so the capacity check does
            // not apply.
            int propCount = data.PropEntities.Length;

            // Clear the prop list
            m_propEntityList.Clear();

            // Create the list back up
            for ( int i = 0; i < propCount; i++ )
            {
                Handle<Prop> propHandle = new Handle<Prop>(data.PropEntities[i].PropID);
                PropEntity propEntity = new PropEntity( propHandle, this.Game );

                Transform t = new Transform(ref data.PropEntities[i].Position, ref data.PropEntities[i].Rotation, ref data.PropEntities[i].Scale);
                propEntity.Spatial.Local = t;

                propEntity.Intensity = data.PropEntities[i].Intensity;

                m_propEntityList.Add(propEntity);
            }
        }

        public void ExportData( ref PropWorldData data )
        {
            // Transfer the prop list
            int propCount = m_propEntityList.Count;

            // A new array is allocated on each call, sized exactly to the current count.
            data.PropEntities = new PropEntityData[propCount];

            for ( int i = 0; i < propCount; i++ )
            {
                data.PropEntities[ i ].PropID = m_propEntityList[ i ].Prop.ID;
                data.PropEntities[ i ].Position = m_propEntityList[ i ].Spatial.Position;
                data.PropEntities[ i ].Rotation = m_propEntityList[ i ].Spatial.Rotation;
                data.PropEntities[ i ].Scale = m_propEntityList[ i ].Spatial.Scale;
                data.PropEntities[ i ].Intensity = m_propEntityList[ i ].Intensity;
            }
        }

        public GameManager Game { get; set; }
        // Only physical real world props in the prop world
        public const int MaxCapacity = 1000;
        private List<PropEntity> m_propEntityList;
    }
}
