/*
 * Builds the help page address from string-table text, the app's base directory and the chosen
 * item, then loads it in the help browser, which one page element can show text in. It also keeps
 * the chosen port in user settings, shows elapsed time on a timer tick and frees owned components
 * on dispose.
 */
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
    private void NavigateToItem(ComboBoxItem item)
    {
      string url;
      if(helpBrowser.Visible)
      {
        url=StringTable.StringTable.Lookup(18516)+Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,StringTable.StringTable.Lookup(18548)))+item.ToString();
        // Navigates only if the target differs from the current Url, so picking the same item
        // again does not reload the page.
        if((null==helpBrowser.Url)||(helpBrowser.Url.ToString()!=url))
        {
          helpBrowser.Navigate(url);
          // Pumps messages until loading completes, so the document is ready for SetElementValue
          // afterwards.
          while(helpBrowser.ReadyState != WebBrowserReadyState.Complete)
          {
            Application.DoEvents();
          }
        }
      }
    }
    private void SetElementValue(string value)
    {
      HtmlElement element;
      // Does nothing if no document is loaded or the element is not found.
      if(null!=helpBrowser.Document)
      {
        element=helpBrowser.Document.GetElementById(StringTable.StringTable.Lookup(18646));
        if(null!=element)
        {
          element.InnerText=value;
        }
      }
    }
    private void SaveSelectedItem(object item)
    {
      Properties.Settings.Default.Port=(int)GetItemValue(item);
      Properties.Settings.Default.Save();
    }
    private void RestoreSelectedItem()
    {
      int savedPort=Properties.Settings.Default.Port;
      // The first item matching the saved port wins; if none matches, the selection stays
      // unchanged.
      foreach(object item in portComboBox.Items)
      {
        if((int)GetItemValue(item)==savedPort)
        {
          portComboBox.SelectedItem=item;
          break;
        }
      }
    }
    private void OnElapsedTimerTick(object sender,EventArgs e)
    {
      TimeSpan elapsed=elapsedTimer.Elapsed;
      // TimeSpan.Hours drops whole days, so 25 hours elapsed shows as 1 hour.
      hintLabel.Text=String.Format(StringTable.StringTable.Lookup(18660),elapsed.Hours,elapsed.Minutes,elapsed.Seconds);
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
