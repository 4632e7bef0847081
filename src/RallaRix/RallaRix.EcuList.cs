/*
 * Fills the form's ECU drop-down with a fixed, grouped list of ECU types and turns a selection in
 * it into a connect or disconnect through carApiUtilities. Each entry carries an
 * ECUHelper.ECUType, and its label and hint text come from StringTable lookups by number.
 * ApplySelectedEcu works as a toggle: while a connection is open it disconnects, and otherwise it
 * reads the selected entry's Value back as an ECUType and hands it to TryConnect. If
 * PopulateEcuList has not run, the list is empty and ApplySelectedEcu only shows its no-selection
 * message.
 */
#pragma warning disable 436, 1591, 618, 612
using System;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.CodeDom.Compiler;
using System.Linq;
using CarAPIUtilities;
namespace RallaRix
{  
	public partial class RallaRix : Form
    {  
        /// <summary>
        /// Rebuilds portComboBox in display order, where each group is a header item followed by
        /// its members. Each member gets the header as its last constructor argument, which links
        /// it to its group. Headers are built with 65535, false and lookup 13952 as their last
        /// text, while members pass their own small number and their own hint text.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PopulateEcuList() 
        {  
            // cbItem holds the current group header and is reassigned for each new group. Every
            // member must therefore be created while its own header is still in cbItem, or it
            // would be linked to the next group.
            ComboBoxItem cbItem = null;  
            // Clearing first means a repeated call replaces the list rather than appending a
            // second copy of every entry.
            this.portComboBox.Items.Clear();  

            cbItem = new ComboBoxItem(StringTable.StringTable.Lookup(13922), ECUHelper.ECUType.GROUP_M_opE_17_9_7_op1, 65535, false, StringTable.StringTable.Lookup(13952), null);  
            // GroupItem is set only on header items, which sets them apart from the selectable ECU
            // entries.
            cbItem.GroupItem = true;  
            // The header is added before its members so it appears directly above them in the
            // list.
            this.portComboBox.Items.Add(cbItem);  
            // These four members share number 0 and hint lookup 14028, while the Repair and
            // ME17_9_71 entries below use their own hint and number.
            this.portComboBox.Items.Add(new ComboBoxItem(StringTable.StringTable.Lookup(14000), ECUHelper.ECUType.ME17_9_7_VAZ, 0, false, StringTable.StringTable.Lookup(14028), cbItem));  
            this.portComboBox.Items.Add(new ComboBoxItem(StringTable.StringTable.Lookup(14110), ECUHelper.ECUType.ME17_9_7_UAZ_M_E3, 0, false, StringTable.StringTable.Lookup(14028), cbItem));  
            this.portComboBox.Items.Add(new ComboBoxItem(StringTable.StringTable.Lookup(14142), ECUHelper.ECUType.ME17_9_7_UAZ_ME_E3, 0, false, StringTable.StringTable.Lookup(14028), cbItem));  
            this.portComboBox.Items.Add(new ComboBoxItem(StringTable.StringTable.Lookup(14176), ECUHelper.ECUType.ME17_9_7_UAZ_M_ME_E4, 0, false, StringTable.StringTable.Lookup(14028), cbItem));  
            this.portComboBox.Items.Add(new ComboBoxItem(StringTable.StringTable.Lookup(14214), ECUHelper.ECUType.ME17_9_7_Repair, 0, false, StringTable.StringTable.Lookup(14272), cbItem));  
            this.portComboBox.Items.Add(new ComboBoxItem(StringTable.StringTable.Lookup(14360), ECUHelper.ECUType.ME17_9_71, 4, false, StringTable.StringTable.Lookup(14382), cbItem));  

            // M7_9_7 gets null instead of a header, so it stands alone at top level between the
            // first two groups.
            this.portComboBox.Items.Add(new ComboBoxItem(StringTable.StringTable.Lookup(14440), ECUHelper.ECUType.M7_9_7, 1, false, StringTable.StringTable.Lookup(14458), null));  

            cbItem = new ComboBoxItem(StringTable.StringTable.Lookup(14538), ECUHelper.ECUType.GROUP_EMS31xx, 65535, false, StringTable.StringTable.Lookup(13952), null);  
            cbItem.GroupItem = true;  
            this.portComboBox.Items.Add(cbItem);  
            this.portComboBox.Items.Add(new ComboBoxItem(StringTable.StringTable.Lookup(14556), ECUHelper.ECUType.EMS3120, 9, false, StringTable.StringTable.Lookup(14574), cbItem));  
            this.portComboBox.Items.Add(new ComboBoxItem(StringTable.StringTable.Lookup(14634), ECUHelper.ECUType.EMS3125, 9, false, StringTable.StringTable.Lookup(14652), cbItem));  
            this.portComboBox.Items.Add(new ComboBoxItem(StringTable.StringTable.Lookup(14712), ECUHelper.ECUType.EMS3132, 2, false, StringTable.StringTable.Lookup(14730), cbItem));  

            cbItem = new ComboBoxItem(StringTable.StringTable.Lookup(14790), ECUHelper.ECUType.GROUP_M_opG_7_9_8, 65535, false, StringTable.StringTable.Lookup(13952), null);  
            cbItem.GroupItem = true;  
            this.portComboBox.Items.Add(cbItem);  
            // The header and this first member use the same label lookup, 14790, so the two rows
            // show the same text and differ in ECU type and GroupItem.
            this.portComboBox.Items.Add(new ComboBoxItem(StringTable.StringTable.Lookup(14790), ECUHelper.ECUType.M7_9_8, 3, false, StringTable.StringTable.Lookup(14812), cbItem));  
            this.portComboBox.Items.Add(new ComboBoxItem(StringTable.StringTable.Lookup(14872), ECUHelper.ECUType.M7_9_8_Repair, 3, false, StringTable.StringTable.Lookup(14922), cbItem));  
            // This entry repeats M7_9_8_Repair from the line above with a different label and
            // hint. Because ApplySelectedEcu passes only the ECU type, both rows lead to the same
            // TryConnect call.
            this.portComboBox.Items.Add(new ComboBoxItem(StringTable.StringTable.Lookup(14982), ECUHelper.ECUType.M7_9_8_Repair, 3, false, StringTable.StringTable.Lookup(15034), cbItem));  

            cbItem = new ComboBoxItem(StringTable.StringTable.Lookup(15096), ECUHelper.ECUType.GROUP_M74_op5_opCAN, 65535, false, StringTable.StringTable.Lookup(13952), null);  
            cbItem.GroupItem = true;  
            this.portComboBox.Items.Add(cbItem);  
            this.portComboBox.Items.Add(new ComboBoxItem(StringTable.StringTable.Lookup(15140), ECUHelper.ECUType.M74_orCAN, 5, false, StringTable.StringTable.Lookup(15160), cbItem));  
            this.portComboBox.Items.Add(new ComboBoxItem(StringTable.StringTable.Lookup(15216), ECUHelper.ECUType.M74_5, 5, false, StringTable.StringTable.Lookup(15230), cbItem));  
            this.portComboBox.Items.Add(new ComboBoxItem(StringTable.StringTable.Lookup(15294), ECUHelper.ECUType.M74_5_CAN, 5, false, StringTable.StringTable.Lookup(15230), cbItem));  
            this.portComboBox.Items.Add(new ComboBoxItem(StringTable.StringTable.Lookup(15316), ECUHelper.ECUType.M74_5_Repair, 5, false, StringTable.StringTable.Lookup(15364), cbItem));  

            cbItem = new ComboBoxItem(StringTable.StringTable.Lookup(12932), ECUHelper.ECUType.GROUP_M75, 65535, false, StringTable.StringTable.Lookup(13952), null);  
            cbItem.GroupItem = true;  
            this.portComboBox.Items.Add(cbItem);  
            // As in the M7_9_8 group, header and first member share label lookup 12932, and the
            // same holds for 15594 in the Mikas12 group below.
            this.portComboBox.Items.Add(new ComboBoxItem(StringTable.StringTable.Lookup(12932), ECUHelper.ECUType.M75, 6, false, StringTable.StringTable.Lookup(15442), cbItem));  
            this.portComboBox.Items.Add(new ComboBoxItem(StringTable.StringTable.Lookup(15492), ECUHelper.ECUType.M75_Repair, 6, false, StringTable.StringTable.Lookup(15536), cbItem));  

            cbItem = new ComboBoxItem(StringTable.StringTable.Lookup(15594), ECUHelper.ECUType.GROUP_Mikas12, 65535, false, StringTable.StringTable.Lookup(13952), null);  
            cbItem.GroupItem = true;  
            this.portComboBox.Items.Add(cbItem);  
            this.portComboBox.Items.Add(new ComboBoxItem(StringTable.StringTable.Lookup(15594), ECUHelper.ECUType.Mikas12, 6, false, StringTable.StringTable.Lookup(15614), cbItem));  
            this.portComboBox.Items.Add(new ComboBoxItem(StringTable.StringTable.Lookup(15666), ECUHelper.ECUType.Mikas12_Repair, 6, false, StringTable.StringTable.Lookup(15720), cbItem));  

            cbItem = new ComboBoxItem(StringTable.StringTable.Lookup(12960), ECUHelper.ECUType.GROUP_M86, 65535, false, StringTable.StringTable.Lookup(13952), null);  
            cbItem.GroupItem = true;  
            this.portComboBox.Items.Add(cbItem);  
            this.portComboBox.Items.Add(new ComboBoxItem(StringTable.StringTable.Lookup(15786), ECUHelper.ECUType.M86_OBD_NoProtect, 6, false, StringTable.StringTable.Lookup(15826), cbItem));  
            this.portComboBox.Items.Add(new ComboBoxItem(StringTable.StringTable.Lookup(15878), ECUHelper.ECUType.M86_NoProtect, 6, false, StringTable.StringTable.Lookup(15910), cbItem));  
            // M86_Protect reuses hint lookup 15910 from M86_NoProtect on the line above.
            this.portComboBox.Items.Add(new ComboBoxItem(StringTable.StringTable.Lookup(15954), ECUHelper.ECUType.M86_Protect, 6, false, StringTable.StringTable.Lookup(15910), cbItem));  
            this.portComboBox.Items.Add(new ComboBoxItem(StringTable.StringTable.Lookup(15986), ECUHelper.ECUType.M86_Protect_Repair, 6, false, StringTable.StringTable.Lookup(16030), cbItem));  

            cbItem = new ComboBoxItem(StringTable.StringTable.Lookup(16088), ECUHelper.ECUType.GROUP_Delphi, 65535, false, StringTable.StringTable.Lookup(13952), null);  
            cbItem.GroupItem = true;  
            this.portComboBox.Items.Add(cbItem);  
            this.portComboBox.Items.Add(new ComboBoxItem(StringTable.StringTable.Lookup(16104), ECUHelper.ECUType.Delphi_MR140, 7, false, StringTable.StringTable.Lookup(16118), cbItem));  
            this.portComboBox.Items.Add(new ComboBoxItem(StringTable.StringTable.Lookup(16166), ECUHelper.ECUType.Delphi_HV240, 7, false, StringTable.StringTable.Lookup(16180), cbItem));  
            this.portComboBox.Items.Add(new ComboBoxItem(StringTable.StringTable.Lookup(16228), ECUHelper.ECUType.Delphi_MR140_Repair, 7, false, StringTable.StringTable.Lookup(16276), cbItem));  
            this.portComboBox.Items.Add(new ComboBoxItem(StringTable.StringTable.Lookup(16338), ECUHelper.ECUType.Delphi_HV240_Repair, 7, false, StringTable.StringTable.Lookup(16386), cbItem));  
            this.portComboBox.Items.Add(new ComboBoxItem(StringTable.StringTable.Lookup(16448), ECUHelper.ECUType.Delphi_MT05_opdot2, 8, false, StringTable.StringTable.Lookup(16468), cbItem));  
            // Delphi_MT05_opdot2 appears a second time with a different label and hint, so both
            // rows connect with the same ECU type.
            this.portComboBox.Items.Add(new ComboBoxItem(StringTable.StringTable.Lookup(16528), ECUHelper.ECUType.Delphi_MT05_opdot2, 8, false, StringTable.StringTable.Lookup(16582), cbItem));  
        }  
        /// <summary>
        /// Event handler for the ECU list that toggles the connection. The same action disconnects
        /// while a link is open and otherwise connects using the selected ECU type.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ApplySelectedEcu(object sender, EventArgs e) 
        {  
            // An exception from disconnecting or connecting is shown to the user.
            try 
            {  
                // The hint is cleared before any check, so a refused or failed attempt also leaves
                // it empty.
                this.hintLabel.Text = "";  
                // This check runs before the connection test, so with nothing selected the handler
                // also refuses to disconnect an open connection.
                if (this.portComboBox.SelectedItem == null) 
                {  
                    MessageBox.Show(StringTable.StringTable.Lookup(17096));  
                    return;  
                }  
                if (carApiUtilities.IsConnected) 
                {  
                    // While connected, the current selection is ignored, and connecting to another
                    // ECU takes a second call after this disconnect.
                    Disconnect();  
                }  
                else 
                {  
                    // Value is cast back to ECUType. A selected group header passes its GROUP_
                    // value here as well, because nothing in this method filters headers out.
                    TryConnect((ECUHelper.ECUType)((ComboBoxItem)this.portComboBox.SelectedItem).Value);  
                }  
            }  
            catch (Exception ex) 
            {  
                // The exception text is shown with caption lookup 6718 and is not rethrown, so the
                // handler returns normally after a failure.
                MessageBox.Show(ex.Message, StringTable.StringTable.Lookup(6718));  
            }  
        }  
    }  
}
