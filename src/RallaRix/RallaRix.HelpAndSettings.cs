using System;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using CarAPILib;
using ScriptAPILib;
using EcuAPILib;
using ServiceAPILib;
using CarExchangeStorageLib;
using DiscoAPILib;
namespace RallaRix
{
  public partial class RallaRix: Form
  {
    private void NavigateToItem(ComboBoxItem e)
    {
      string o;
      if(helpBrowser.Visible)
      {
        o=StringTable.StringTable.Lookup(18516)+Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,StringTable.StringTable.Lookup(18548)))+e.ToString();
        // Navigate only when the page differs, so choosing the same item again does not reload it.
        if((null==helpBrowser.Url)||(helpBrowser.Url.ToString()!=o))
        {
          helpBrowser.Navigate(o);
          // Pump messages until loading finishes, so the document is ready for element lookups
          // when this returns.
          while(helpBrowser.ReadyState != WebBrowserReadyState.Complete)
          {
            Application.DoEvents();
          }
        }
      }
    }
    private void SetElementValue(string e)
    {
      HtmlElement o;
      if(null!=helpBrowser.Document)
      {
        o=helpBrowser.Document.GetElementById(StringTable.StringTable.Lookup(18646));
        if(null!=o)
        {
          o.InnerText=e;
        }
      }
    }
    private void OnItemSelectionChanged(object e)
    {
      Properties.Settings.Default.Port=(int)GetItemValue((ComboBoxItem)e);
      Properties.Settings.Default.Save();
    }
    private void CollectMatchingItems()
    {
      int e=Properties.Settings.Default.Port;
      foreach(object o in portComboBox.Items)
      {
        // The first item matching the saved port is selected; with no match the selection stays as
        // it was.
        if((int)GetItemValue((ComboBoxItem)o)==e)
        {
          portComboBox.SelectedItem=o;
          break;
        }
      }
    }
    private void OnElapsedTimerTick(object e,EventArgs o)
    {
      TimeSpan Qz6ViEFVO=elapsedTimer.Elapsed;
      // Hours leave out whole days, so 26 hours elapsed shows as 2.
      hintLabel.Text=String.Format(StringTable.StringTable.Lookup(18660),Qz6ViEFVO.Hours,Qz6ViEFVO.Minutes,Qz6ViEFVO.Seconds);
    }
    protected override void Dispose(bool disposing)
    {
      if(disposing&&(components!=null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }
  }
}
