/*
 * Tracks one-time triggers, each earned at most once, and keeps the time each was earned as tick
 * counts in the game metric data. The constructor builds the trigger list, and ImportData then
 * restores earned state from saved ticks, or clears it when the saved array does not match the
 * list. Each Update call evaluates one unearned trigger in round-robin order through TriggerCheck,
 * which may add a subtitle and an overlay message, and records the award time in both the list and
 * the metric data. ExportData copies all earned times back out.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    public class TriggerManager
    {
        #region members

        public List<Trigger> TriggerList;
        private GameManager Game;
        private int m_currentTriggerCheckIndex;
        private MetricAnalyzer Analyzer=null;
        /// <summary>
        /// Enum values double as list indices because triggers are created in enum order: Awakening
        /// sits at index 0 and FirstMove at 1. MAXBADGES gets no trigger, and TriggerCheck does
        /// nothing for it.
        /// </summary>
        public enum TriggerTypes : int
        {            
            Awakening = 0,
            FirstMove,
            MAXBADGES,
        };

        #endregion

        #region constructor

        public TriggerManager(GameManager game)
        {
            Game = game;
			TriggerList = new List<Trigger>(2);
            m_currentTriggerCheckIndex = 0;
            Analyzer = new MetricAnalyzer();
            CreateTrigger(TriggerTypes.Awakening,
                            "",
                            "",
                            "");
            CreateTrigger(TriggerTypes.FirstMove,
                            "",
                            "",
                            "");
        }

        public TriggerManager(GameManager game, GameMetricData metricData)
            : this(game)
        {
            ImportData(metricData);
        }

        #endregion

        #region Import/Export/Reset

        public void ImportData(GameMetricData metricData)
        {
            int length = TriggerList.Count;

            // A saved entry of 0 ticks means not earned; any positive tick count restores the
            // earned time.
            long[] data = metricData.TriggerDates;
            if (data != null && data.Length == length)
            {
                for (int i = 0; i < length; ++i)
                {
                    Trigger change = TriggerList[i];
                    long date = data[i];
                    change.DateTimeEarned = new DateTime(date);
                    change.Earned = (date > 0);
                    TriggerList[i] = change;
                }
            }
            else
            {
                // A missing or mismatched array, for example one saved date against two triggers,
                // is replaced by zeros and every trigger is cleared. This lets Update later index
                // the array by trigger position.
                metricData.TriggerDates = new long[length];
                Reset();
            }
        }

        public void ExportData(GameMetricData metricData)
        {
            int length = TriggerList.Count;

            long[] data = metricData.TriggerDates;
            // The existing array is reused when its length matches. Unearned triggers export 0
            // ticks, since Reset and CreateTrigger set DateTimeEarned to tick 0.
            if (data == null || data.Length != length)
            {
                data = new long[length];
                metricData.TriggerDates = data;
            }
            
            for (int i = 0; i < length; ++i)
            {
                data[i] = TriggerList[i].DateTimeEarned.Ticks;
            }
        }

        public void Reset()
        {
            int length = TriggerList.Count;
            for (int i = 0; i < length; ++i)
            {
                Trigger change = TriggerList[i];
                change.DateTimeEarned = new System.DateTime(0);
                change.Earned = false;
                TriggerList[i] = change;
            }
        }


        #endregion

        #region physics and trigger checks

        public void Update(RunTime runTime, World world)
        {
            int length = TriggerList.Count;
            // The index advances before the check. With two triggers and the index starting at 0,
            // the first call checks index 1, then 0, then 1 again. The list must not be empty,
            // because index 0 is read even when the length is 0.
            int indexToCheck=m_currentTriggerCheckIndex+1;
            if(indexToCheck>=length)
            {
                indexToCheck=0;
            }
            m_currentTriggerCheckIndex=indexToCheck;

            // if the item is earned, no need to run the below logic.
            if (!TriggerList[indexToCheck].Earned)
            {
                Trigger t = TriggerList[indexToCheck];
                if (TriggerCheck(ref t, world))
                {
                    TriggerList[indexToCheck] = t;
                    // Assumes the metric data's TriggerDates has one slot per trigger, as
                    // ImportData and ExportData arrange.
                    world.MetricData.TriggerDates[indexToCheck] = t.DateTimeEarned.Ticks;
                }
            }
        }

        public bool TriggerCheck(ref Trigger trigger, World world)
        {
            GameMetricData gameMetricData = world.MetricData;
            bool awarded = false;
            bool showMessage = false;

            // Awakening is awarded on its first check and shows an overlay message. FirstMove is
            // awarded once FlyMeters exceeds 1 and only adds its subtitle.
            switch ((TriggerTypes)trigger.Key)
            {
                case TriggerTypes.Awakening:
                    awarded = true;
                    showMessage = true;
                    world.Cinematics.AddSubtitle(new Handle<string>("sleeping"), true);
                    break;
                case TriggerTypes.FirstMove:
                    if (gameMetricData.FlyMeters > 1)
                    {
                        awarded = true;
                        world.Cinematics.AddSubtitle(new Handle<string>("intro"), true);
                    }
                    break;
                case TriggerTypes.MAXBADGES:break;
            }

            if(awarded)
            {
                string name = Game.Strings.Get(trigger.Name);
                string description = Game.Strings.Get(trigger.Description);
                if (showMessage)
                {
                    Game.Scenarios.MessageOverlayRight.AddMessage(
                        name, description, 10.0f, new Vector3(0.0f, 0.8f, 0.0f));
                }
            }

            if (awarded)
            {                
                // store the time this trigger was earned.
                trigger.Earned = true;
                // Update stores the changed trigger back into the list only when this returns
                // true.
                trigger.DateTimeEarned = DateTime.Now;
            }
            return awarded;
        }

        #endregion

        #region trigger creation        
        
        public void CreateTrigger(TriggerTypes triggerType, string name, string description, string howToEarn)
        {
            CreateTrigger(triggerType, name, description, howToEarn, "tb_def");
        }

        /// <summary>
        /// This does the actual work of creating the trigger.
        /// </summary>
        public void CreateTrigger(TriggerTypes triggerType, string name, string description, string howToEarn, string iconName)
        {
            // Name and description are registered with Game.Strings so that TriggerCheck can
            // resolve the handles later.
            Trigger t = new Trigger();
            t.Key = (int)triggerType;
            t.Name = new Handle<string>(name);
            Game.Strings.Add(name);
            t.Icon = new Handle<Texture2D>(iconName);
            t.Earned = false;
            t.DateTimeEarned = new DateTime(0);
            t.Description = new Handle<string>(description);
            Game.Strings.Add(description);
            TriggerList.Add(t);
        }
        #endregion
    }
}
