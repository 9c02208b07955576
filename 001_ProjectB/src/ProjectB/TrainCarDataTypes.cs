namespace ProjectB
{
    /// <summary>
    /// Content data specification for a train car type. All train car types reference a train class data type
    /// under the category for managing train specifications at runtime.
    /// </summary>
    public class TrainCarData
    {
        // Name of the train car
        public string Name;

        // Prop name of the train car object under normal condition
        public string PropName;

        // Prop name of the train car object when damaged by fire
        public string PropNameAlt;

        // Name of the icon
        public string IconName;

        // Prop type of this train car
        public int CarType;

        // Resources provided by this prop
        public int Resources;

        // Discoverable cash of this prop
        public int Cash;

        /// <summary>
        /// Initialize a new instance of the TrainCarData class.
        /// </summary>
        public TrainCarData()
        {
        }
    }
}
