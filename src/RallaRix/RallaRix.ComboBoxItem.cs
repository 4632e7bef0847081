namespace RallaRix
{
    using System.Resources;
    using System.Windows.Forms;
    using System.Xml.XPath;

    using CarAPILib;
    using CarExchangeStorageLib;
    using ECUConfiguratorLib;
    using EcuAPILib;
    using Properties;

    public partial class RallaRix : Form
    {
        public partial class ComboBoxItem
        {
            /// <summary>
            /// Gets or sets the object representing the item in the combo box.
            /// </summary>
            public object Value
            {
                get => this.itemValue;
                set => this.itemValue = value;
            }

            /// <summary>
            /// Gets or sets the path of the help file to display.
            /// </summary>
            public string HelpPath
            {
                get => this.helpFilePath;
                set => this.helpFilePath = value;
            }

            /// <summary>
            /// Gets or sets the license index associated with the item.
            /// </summary>
            public ushort LicenseIndex
            {
                get => this.licenseNumber;
                set => this.licenseNumber = value;
            }

            /// <summary>
            /// Gets or sets a flag indicating if this item is available.
            /// </summary>
            public bool Available
            {
                get => this.isAvailable;
                set => this.isAvailable = value;
            }

            /// <summary>
            /// Gets or sets a flag indicating if this item is permanently
            /// available.
            /// </summary>
            public bool PermanentlyAvailable
            {
                get => this.isPermanentlyAvailable;
                set => this.isPermanentlyAvailable = value;
            }

            /// <summary>
            /// Gets or sets the parent item of this combo box item.
            /// </summary>
            public ComboBoxItem Parent
            {
                get => this.parentItem;
                set => this.parentItem = value;
            }

            /// <summary>
            /// Gets or sets a flag indicating whether this item is a group
            /// item.
            /// </summary>
            public bool GroupItem
            {
                get => this.isGroup;
                set => this.isGroup = value;
            }

            /// <summary>
            /// Gets a flag indicating whether this item can be chosen: a unit,
            /// not a group, that is available now or permanently.
            /// </summary>
            public bool IsSelectable
            {
                get => !this.GroupItem && (this.Available || this.PermanentlyAvailable);
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="ComboBoxItem"/> class.
            /// </summary>
            /// <param name="text">Item text</param>
            /// <param name="value">Item value</param>
            /// <param name="licenseIndex">License index</param>
            /// <param name="available">Permanent availability flag</param>
            /// <param name="helpPath">Help path</param>
            /// <param name="parent">Parent item</param>
            public ComboBoxItem(string text, object value, ushort licenseIndex,
                bool available, string helpPath, ComboBoxItem parent)
            {
                // Text is not declared in this part of the class and is assigned before Value, so
                // ToString has it as soon as the item exists.
                this.Text = text;
                this.Value = value;
                this.LicenseIndex = licenseIndex;
                // The constructor's available argument sets only PermanentlyAvailable. Available
                // always starts false and has to be set separately after construction.
                this.Available = false;
                // This flag and Available are stored independently and neither setter updates the
                // other, so callers must decide how the two combine.
                this.PermanentlyAvailable = available;
                this.HelpPath = helpPath;
                // Parent may be null, which marks a top-level entry. No check is made that a
                // parent is marked as a group.
                this.Parent = parent;
                // Every item starts as a non-group entry, so GroupItem must be set to true after
                // construction for a parent entry.
                this.GroupItem = false;
            }

            /// <summary>
            /// Returns the text representation of this object.
            /// </summary>
            /// <returns>Text</returns>
            public override string ToString()
            {
                // The combo box shows this string, so a null Text shows as an empty entry.
                return this.Text;
            }
        }

        /// <summary>
        /// Because this is a struct, copying an entry copies both fields, but Payload still refers
        /// to the same object.
        /// </summary>
        private struct CachedItem
        {
            public CoResponseParameter ResponseParameter;

            /// <summary>
            /// Payload is typed as object, so readers must cast it back to the type that was
            /// stored.
            /// </summary>
            public object Payload;
        }
    }
}
