/*
 * Keeps hotkey-to-action bindings in an XML file in the local application data folder and keeps
 * that file in step with a remote event manager. The constructor may copy an import file once,
 * with a registry flag recording that it was done, and then loads or creates the document and
 * subscribes to the manager's binding events. ApplyHotkeys replays the stored Action elements as
 * live bindings. Changes the manager reports are written back to the document, and a saver that
 * shares the same lock stores it. Global actions share one hotkey across every aspect action with
 * the same aspect and displayed name. Handlers detach themselves while they update those sibling
 * actions, so their own changes do not call them again.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using PRIRETIA.ACE.AEM.Actions.CCAA.Shared;
using PRIRETIA.ACE.LOG.Foundation;
using PRIRETIA.ACE.NEWAEM.Foundation;
using AEM.Plugin.HotKeys.Shared;
using Microsoft.Win32;
using System;
using System.IO;

namespace PRIRETIA.ACE.APM.Server
{
  internal class ActionsPersistanceManager
  {
    /// <summary>
    /// Only the file name is stored here; ActionsFileLocation joins it to the local application
    /// data path.
    /// </summary>
    private static readonly string    ACTIONS_FILE_NAME     = "Actions.xml";
    /// <summary>
    /// This value is passed to the saver in its constructor together with the shared lock and the
    /// file path.
    /// </summary>
    private static readonly int       SAVER_WAIT_MLS        = 2000;

    /// <summary>
    /// This is the document root name; the load and CreateNewActionsDoc both use it, and a loaded
    /// file with any other root is discarded.
    /// </summary>
    public static readonly string     ACTIONS_ELEMENT       = "Actions";
    /// <summary>
    /// This is the sink name for aspect actions: the status-changed and removed handlers ignore
    /// bindings for any other sink, and lookups use it.
    /// </summary>
    private static readonly string    ASPECT_ACTIONS        = "Aspect Actions";
    private static readonly string    ACTION_ELEMENT        = "Action";
    private static readonly string    NAME_ATTRIBUTE        = "name";
    private static readonly string    DISPLAYED_NAME_ATTRIBUTE= "displayed_name";
    private static readonly string    ASPECT_ATTRIBUTE      = "aspect";
    private static readonly string    MODIFIER_ATTRIBUTE    = "modifier";
    private static readonly string    KEY_ATTRIBUTE         = "key";
    private static readonly string    ENABLED_ATTRIBUTE     = "enabled";
    private static readonly string    GLOBAL_ATTRIBUTE      = "global";

    /// <summary>
    /// These are the location and key passed to Settings.ReadSetting to find the path of a file to
    /// import.
    /// </summary>
    private static readonly string[]  IMP_ACTIONS_REG_LOCATION = { "APM" };
    private static readonly string    IMP_ACTIONS_REG_KEY     = "ImportActionsPath";
    /// <summary>
    /// The key lives under HKEY_CURRENT_USER, and its string value records whether the import has
    /// already been done.
    /// </summary>
    private static readonly string    REG_KEY_APM             = @"Software\PRIRETIA\ACE\Settings\APM";
    private static readonly string    REG_VAL_IMPORTED        = "ActionsImported";
    

    /// <summary>
    /// The saver holds this same instance, so the document is edited in place and never replaced.
    /// </summary>
    private XmlDocument               ActionsXmlDoc_               = null;
    private string                    ActionsFileLocation_         = null;
    private IEventManager             EventManager_                = null;
    /// <summary>
    /// This lock guards every edit of the document and is handed to the saver, so that stores and
    /// edits happen one at a time.
    /// </summary>
    private object                    UpdateLock_                  = new object();
    /// <summary>
    /// The root element is set either by a successful load or by CreateNewActionsDoc.
    /// </summary>
    private XmlElement                ActionsXmlElement_           = null;
    /// <summary>
    /// This flag shows whether the three handlers are attached, so that ApplyHotkeys neither
    /// detaches handlers that were never attached nor attaches them twice.
    /// </summary>
    private bool                      EventsAssigned_              = false;
    private XmlDocumentSaver          DocumentSaver_               = null;

    /// <summary>
    /// The getter returns false when the key or value is missing, when the value is not a string,
    /// or when reading fails; Services.TRUE interprets the stored text. The setter writes
    /// bool.ToString(), which is "True" or "False".
    /// </summary>
    private bool ActionsImported
    {
      get
      {
        var ret_val = false;
        try
        {
          using (var key = Registry.CurrentUser.OpenSubKey(REG_KEY_APM))
          {
            if (key != null)
            {
              var val = key.GetValue(REG_VAL_IMPORTED);
              if (val != null && val is string)
              {
                ret_val = Services.TRUE(val as string);
              }
            }
          }
        }
        catch (Exception x)
        {
          LogMessages.Exception(x);
        }
        return ret_val;
      }
      set
      {
        try
        {
          var key = Registry.CurrentUser.OpenSubKey(REG_KEY_APM, true);
          // The key is opened for writing and created if it is absent, so the first import can
          // record the flag.
          if (key == null) key = Registry.CurrentUser.CreateSubKey(REG_KEY_APM);
          if (key != null)
          {
            key.SetValue(REG_VAL_IMPORTED, value.ToString());
            key.Close();
          }
        }
        catch (Exception x)
        {
          
          LogMessages.Exception(x);
        }
      }

    }

    /// <summary>
    /// The connection is made lazily and cached; the property returns null when the connected
    /// object is not an IEventManager. After Clean sets the field to null, the next access connects
    /// again.
    /// </summary>
    private IEventManager EventManager
    {
      get
      {
        if (EventManager_ == null)
        {
          EventManager_ = Communications.ConnectToObject("AEM") as IEventManager;
      
        }
        return EventManager_;
      }
    }

    private bool ActionsFileExists
    {
      get
      {
        return File.Exists(ActionsFileLocation);
      }
    }

    /// <summary>
    /// The path is computed once and cached; the saver receives it in the constructor.
    /// </summary>
    private string ActionsFileLocation
    {
      get
      {
        if (ActionsFileLocation_ == null)
        {
          ActionsFileLocation_ = Path.Combine(Services.LocalAppDataPath, ACTIONS_FILE_NAME);
        }
        return ActionsFileLocation_;
      }
    }

    /// <summary>
    /// The order matters: the saver wraps the document before anything is loaded into it, and the
    /// import runs before InitializeActions so that a copied file is the one loaded.
    /// </summary>
    internal ActionsPersistanceManager()
    {
      ActionsXmlDoc_ = new XmlDocument();
      DocumentSaver_ = new XmlDocumentSaver(ActionsXmlDoc_, UpdateLock_, ActionsFileLocation, SAVER_WAIT_MLS);
      ImportActions();
      InitializeActions();
    }

    internal void ApplyHotkeys()
    {
      // Handlers are detached before the replay, so the Bind calls below do not raise
      // OnBindingCreated and rewrite the elements that are being read.
      lock (UpdateLock_)
      {
        // Without a root element there is nothing to replay, and an error is reported.
        if (ActionsXmlElement_ == null) LogMessages.ReportErrorAndThrowException("No Actions data");
        //Remove subscription to any events
        if (EventsAssigned_)
        {
          EventManager_.OnBindingCreated -= EventManagerOnBindingCreated;
          EventManager_.OnBindingRemoved -= EventManagerOnBindingRemoved;
          EventManager_.OnBindingStatusChanged -= EventManagerOnBindingStatusChanged;
          EventsAssigned_ = false;
        }
        //Bind actions to hotkeys
        foreach (var childNode in ActionsXmlElement_.ChildNodes)
        {
          // Only Action elements are replayed; comments, whitespace and other elements are
          // skipped.
          if (childNode is XmlElement && (childNode as XmlElement).Name == ACTION_ELEMENT)
          {
            BindActionToHotkey(childNode as XmlElement);
          }
        }
        // The handlers are reattached once all stored bindings are in place. The property connects
        // again after Clean(); if the connection returns null, no handlers are attached.
        if (!EventsAssigned_ && EventManager != null)
        {
          EventManager_.OnBindingCreated += EventManagerOnBindingCreated;
          EventManager_.OnBindingRemoved += EventManagerOnBindingRemoved;
          EventManager_.OnBindingStatusChanged += EventManagerOnBindingStatusChanged;
          EventsAssigned_ = true;
        }
      }
    }

    /// <summary>
    /// Clean detaches the handlers and drops the connection without taking the document lock.
    /// </summary>
    internal void Clean()
    {
      if (EventManager_ != null)
      {
        //Remove subscription to any events
        EventManager_.OnBindingCreated -= EventManagerOnBindingCreated;
        EventManager_.OnBindingRemoved -= EventManagerOnBindingRemoved;
        EventManager_.OnBindingStatusChanged -= EventManagerOnBindingStatusChanged;
        EventsAssigned_ = false;
        EventManager_ = null;
      }
    }

    /// <summary>
    /// The import runs once: the file named in the settings overwrites Actions.xml, and the
    /// registry flag is set only after the copy succeeds. Failures are logged, so construction goes
    /// on with whatever file already exists.
    /// </summary>
    private void ImportActions()
    {
      try
      {
        var import_act = PRIRETIA.ACE.LOG.Foundation.Private.Settings.ReadSetting(IMP_ACTIONS_REG_LOCATION, IMP_ACTIONS_REG_KEY);
        // For example, if the setting points to an existing file and the flag is false, the file
        // is copied and the flag becomes true. On later starts it is skipped even if the source
        // file has changed.
        if (import_act != null && File.Exists(import_act) && !ActionsImported)
        {
          File.Copy(import_act, ActionsFileLocation, true);
          ActionsImported = true;
        }
      }
      catch (Exception x)
      {
        LogMessages.Exception(x);
      }
    }

    /// <summary>
    /// A file that fails to load, or that has the wrong root, is replaced in memory by an empty
    /// document; it reaches disk only when the saver stores it.
    /// </summary>
    private void InitializeActions()
    {
      //Load actions if file exists
      if (ActionsFileExists)
      {
        try
        {
          ActionsXmlDoc_.Load(ActionsFileLocation);
          ActionsXmlElement_ = ActionsXmlDoc_.DocumentElement;
        }
        catch (Exception x)
        {
          LogMessages.Exception(x, "ActionsXmlDoc_.Load");
          CreateNewActionsDoc();
        }
        // If the load failed, CreateNewActionsDoc has already set an "Actions" root, so this check
        // passes.
        if (ActionsXmlElement_.Name != ACTIONS_ELEMENT)
        {
          LogMessages.LogError("Wrong document element");
          CreateNewActionsDoc();
        }
      }
      //Or create a new one
      else
      {
        CreateNewActionsDoc();
      }
      // Handlers are attached only when the connection is available; otherwise EventsAssigned_
      // stays false and ApplyHotkeys tries again.
      if (EventManager != null)
      {
        EventManager_.OnBindingCreated += EventManagerOnBindingCreated;
        EventManager_.OnBindingRemoved += EventManagerOnBindingRemoved;
        EventManager_.OnBindingStatusChanged += EventManagerOnBindingStatusChanged;
        EventsAssigned_ = true;
      }
    }

    private void CreateNewActionsDoc()
    {
      // RemoveAll clears every child of the document, so any loaded content is gone before the new
      // root is added.
      ActionsXmlDoc_.RemoveAll();
      ActionsXmlElement_ = ActionsXmlDoc_.CreateElement(ACTIONS_ELEMENT);
      ActionsXmlDoc_.AppendChild(ActionsXmlElement_);
    }

    private void EventManagerOnBindingStatusChanged(object sender, EventArgs e)
    {
      try
      {
        var ch_args = e as BindingDataChangedEventArgs;
        if (ch_args == null) { LogMessages.LogError("EventManagerOnBindingRemoved wrong event"); return; }
        if (ch_args.Binding.SinkName == ASPECT_ACTIONS)
        {
          // The action is looked up by the binding's action name; a result that is null or not an
          // aspect action is logged as an error.
          AspectActionDescriptor action = EventManager.TryGetAction(ASPECT_ACTIONS, ch_args.Binding.ActionName) as AspectActionDescriptor;
          //We need this action
          if (action != null && action is AspectActionDescriptor)
          {
            XmlElement action_element = null;
            // For a global action the new enabled state is first copied to its siblings. The
            // element is then found by aspect and displayed name, because one element stands for
            // the whole group and may carry a sibling's name.
            if (action.Global)
            {
              UpdateGlobalActionBindingStatus(action, ch_args.Binding.Enabled);
              action_element = FindGlobalActionXmlElement(action.AspectName, action.DisplayName);
            }
            else
            {
              action_element = FindActionXmlElement(ch_args.Binding.ActionName);
            }
            if (action_element != null)
            {
              lock (UpdateLock_)
              {
                // The enabled value is stored as "True" or "False", which bool.TryParse reads
                // back.
                action_element.SetAttribute(ENABLED_ATTRIBUTE, ch_args.Binding.Enabled.ToString());
                DocumentSaver_.StoreXmlDoc();
              }
            }
          }
          else
          {
            LogMessages.LogError("No action or wrong action type.");
          }
        }
      }
      catch (Exception x) { LogMessages.Exception(x); }
    }

    private void EventManagerOnBindingRemoved(object sender, EventArgs e)
    {
      try
      {
        var ch_args = e as BindingDataChangedEventArgs;
        if (ch_args == null) { LogMessages.LogError("EventManagerOnBindingRemoved wrong event"); return; }
        // Only removals made directly are handled. Removals that follow from another change are
        // ignored, so they leave the stored element in place.
        if (ch_args.RootCause != ChangeRootCause.kDirectlyChanged) return;
        if (ch_args.Binding.SinkName == ASPECT_ACTIONS)
        {
          AspectActionDescriptor action = EventManager.TryGetAction(ASPECT_ACTIONS, ch_args.Binding.ActionName) as AspectActionDescriptor;
          //We need this action
          if (action != null && action is AspectActionDescriptor)
          {
            XmlElement action_element = null;
            // For a global action the sibling bindings are removed too, and then the group's
            // single element is dropped.
            if (action.Global)
            {
              UnbindGlobalAction(action);
              action_element = FindGlobalActionXmlElement(action.AspectName, action.DisplayName);
            }
            else
            {
              action_element = FindActionXmlElement(ch_args.Binding.ActionName);
            }
            if (action_element != null)
            {
              lock (UpdateLock_)
              {
                // The element is removed while the lock is held, and the store is requested under
                // the same lock.
                ActionsXmlElement_.RemoveChild(action_element);
                DocumentSaver_.StoreXmlDoc();
              }
            }
          }
          else
          {
            LogMessages.LogError("No action or wrong action type.");
          }
        }
      }
      catch (Exception x) { LogMessages.Exception(x); }
    }

    private void EventManagerOnBindingCreated(object sender, EventArgs e)
    {
      try
      {
        var ch_args = e as BindingDataChangedEventArgs;
        if (ch_args == null) { LogMessages.LogError("EventManagerOnBindingCreated wrong event"); return; }
        // Any sink is accepted here, but actions that are not aspect actions return quietly,
        // without logging.
        var action = EventManager.TryGetAction(ch_args.Binding.SinkName, ch_args.Binding.ActionName);
        if (action == null) { LogMessages.LogError(string.Format("Action not found {0}:{1}", ch_args.Binding.SinkName, ch_args.Binding.ActionName)); return; }
        if (action is AspectActionDescriptor == false) return;
        var evnt = EventManager.TryGetEvent(ch_args.Binding.SourceName, ch_args.Binding.EventName);
        if (evnt == null) { LogMessages.LogError(string.Format("Event not found {0}:{1}", ch_args.Binding.SourceName, ch_args.Binding.EventName)); return; }
        var hot_event = evnt as HotKeyEventDescriptor;
        // Only hotkey events are persisted; any other event type bound to an aspect action is
        // logged and ignored.
        if (hot_event == null) { LogMessages.LogError(string.Format("Wrong event type {0}:{1}", ch_args.Binding.SourceName, ch_args.Binding.EventName)); return; }
        var asp_action = action as AspectActionDescriptor;
        if (asp_action.Global)
        {
          // Siblings are moved to the new hotkey before the element is written, so the stored
          // group and the live bindings match.
          RebindGlobalActions(asp_action, hot_event, ch_args.Binding.Enabled);
        }
        // The document is stored only when an element was added; a duplicate non-global action
        // returns false and nothing is written.
        if (CreateActionXmlElement(asp_action, hot_event, ch_args.Binding.Enabled))
        {
          DocumentSaver_.StoreXmlDoc();
        }
      }
      catch (Exception x) { LogMessages.Exception(x); }
    }

    /// <summary>
    /// The removed and created handlers are detached while this runs, so its own Unbind and Bind
    /// calls do not re-enter them; the finally block reattaches them even if an exception occurs.
    /// For example, with global actions A, B and C, binding A to Ctrl+F5 unbinds B and C from their
    /// old hotkey and binds them to Ctrl+F5 with A's enabled state.
    /// </summary>
    private void RebindGlobalActions(AspectActionDescriptor aspectAction, HotKeyEventDescriptor hotkeyEvent, bool enabled)
    {
      try
      {
        EventManager.OnBindingRemoved -= EventManagerOnBindingRemoved;
        EventManager.OnBindingCreated -= EventManagerOnBindingCreated;
        var actions = GetGlobalActions(aspectAction.AspectName, aspectAction.DisplayName);
        if (actions != null)
        {
          foreach (var action in actions)
          {
            if (action.Name != aspectAction.Name)
            {
              // Only bindings from the "HotKey Source" source are counted. A sibling with more
              // than one is skipped, one is replaced, and none means a binding is simply added.
              var bindings = EventManager.GetBoundEventsBySource(action, new SourceDescriptor("HotKey Source"));
              if (bindings.Length > 1)
              {
                LogMessages.LogError("No more than one hotkey can be bound");
                continue;
              }
              if (bindings.Length == 1)
              {
                EventManager.Unbind(bindings[0]);
              }
              var bind_desc = new BindingDescriptor(action, hotkeyEvent, true);
              bind_desc.Enabled = enabled;
              EventManager.Bind(bind_desc);
            }
          }
        }
        else
          LogMessages.LogError("No global actions");
      }
      finally
      {
        EventManager.OnBindingRemoved += EventManagerOnBindingRemoved;
        EventManager.OnBindingCreated += EventManagerOnBindingCreated;
      }
    }

    /// <summary>
    /// Only siblings with exactly one hotkey binding are unbound; any other count is logged and
    /// skipped. Only the removed handler is detached, since no bindings are created here.
    /// </summary>
    private void UnbindGlobalAction(AspectActionDescriptor aspectAction)
    {
      try
      {
        EventManager.OnBindingRemoved -= EventManagerOnBindingRemoved;
        var actions = GetGlobalActions(aspectAction.AspectName, aspectAction.DisplayName);
        if (actions != null)
        {
          foreach (var action in actions)
          {
            if (action.Name != aspectAction.Name)
            {
              var bindings = EventManager.GetBoundEventsBySource(action, new SourceDescriptor("HotKey Source"));
              if (bindings.Length != 1)
              {
                LogMessages.LogError("Wrong hotkey bindings count");
                continue;
              }
              EventManager.Unbind(bindings[0]);
            }
          }
        }
        else
          LogMessages.LogError("No global actions");
      }
      finally
      {
        EventManager_.OnBindingRemoved += EventManagerOnBindingRemoved;
      }
    }

    /// <summary>
    /// A sibling whose state already matches is left untouched. Only the status-changed handler is
    /// detached while the siblings are switched.
    /// </summary>
    private void UpdateGlobalActionBindingStatus(AspectActionDescriptor aspectAction, bool enebled)
    {
      try
      {
        EventManager_.OnBindingStatusChanged -= EventManagerOnBindingStatusChanged;
        var actions = GetGlobalActions(aspectAction.AspectName, aspectAction.DisplayName);
        if (actions != null)
        {
          foreach (var action in actions)
          {
            if (action.Name != aspectAction.Name)
            {
              var bindings = EventManager.GetBoundEventsBySource(action, new SourceDescriptor("HotKey Source"));
              if (bindings.Length != 1)
              {
                LogMessages.LogError("Wrong hotkey bindings count");
                continue;
              }
              if (bindings[0].Enabled != enebled)
              {
                if (enebled) EventManager.EnableBinding(bindings[0]);
                else EventManager.DisableBinding(bindings[0]);
              }
            }
          }
        }
        else
          LogMessages.LogError("No global actions");
      }
      finally
      {
        EventManager_.OnBindingStatusChanged += EventManagerOnBindingStatusChanged;
      }
    }
    
    /// <summary>
    /// Create new action xml element
    /// </summary>
    private bool CreateActionXmlElement(AspectActionDescriptor action, HotKeyEventDescriptor hotkeyEvent, bool enabled)
    {
      // For a global action, any element for the same aspect and displayed name is replaced, which
      // keeps one element per group. For a non-global action an existing element with the same
      // name blocks creation.
      lock (UpdateLock_)
      {
        if (action.Global)
        {
          var ge = FindGlobalActionXmlElement(action.AspectName, action.DisplayName);
          if (ge != null)
          {
            ActionsXmlElement_.RemoveChild(ge);
          }
        }
        else
        {
          var ae = FindActionXmlElement(action.Name);
          if (ae != null)
          {
            LogMessages.LogError("Can't create action xml. Already exists");
            return false;
          }
        }
        // These attributes are the seven that TryParseActionXml requires, and a stored element
        // missing any of them is not replayed.
        var action_element = ActionsXmlDoc_.CreateElement(ACTION_ELEMENT);
        action_element.SetAttribute(NAME_ATTRIBUTE, action.Name);
        action_element.SetAttribute(KEY_ATTRIBUTE, hotkeyEvent.Key.ToString());
        // ModifiersToString is read back by StringToModifiers when the element is parsed.
        action_element.SetAttribute(MODIFIER_ATTRIBUTE, hotkeyEvent.Modifier.ModifiersToString());
        action_element.SetAttribute(ENABLED_ATTRIBUTE, enabled.ToString());
        action_element.SetAttribute(DISPLAYED_NAME_ATTRIBUTE, action.DisplayName);
        action_element.SetAttribute(GLOBAL_ATTRIBUTE, action.Global.ToString());
        action_element.SetAttribute(ASPECT_ATTRIBUTE, action.AspectName);
        ActionsXmlElement_.AppendChild(action_element);
      }
      return true;
    }
    
    private XmlElement FindActionXmlElement(string actionName)
    {
      XmlElement action_element = null;
      // "//" searches the whole document, and SelectSingleNode returns the first match, so with
      // duplicates only the first is found.
      var node_to_find = string.Format("//{0}[@{1}={2}]", ACTION_ELEMENT, NAME_ATTRIBUTE, XPathLiteral(actionName));
      action_element = ActionsXmlElement_.SelectSingleNode(node_to_find) as XmlElement;
      return action_element;
    }

    private XmlElement FindGlobalActionXmlElement(string aspectName, string displayedName)
    {
      XmlElement action_element = null;
      // For example, aspect "Edit" with displayed name "Copy" gives
      // //Action[@displayed_name='Copy' and @aspect='Edit' and @global='True']. true.ToString() is
      // "True", the text CreateActionXmlElement writes, and the match is case-sensitive.
      var node_to_find = string.Format("//{0}[@{1}={2} and @{3}={4} and @{5}={6}]", 
                                        ACTION_ELEMENT, DISPLAYED_NAME_ATTRIBUTE, XPathLiteral(displayedName), 
                                        ASPECT_ATTRIBUTE, XPathLiteral(aspectName), GLOBAL_ATTRIBUTE, XPathLiteral(true.ToString()));
      action_element = ActionsXmlElement_.SelectSingleNode(node_to_find) as XmlElement;
      return action_element;
    }

    /// <summary>
    /// XPath 1.0 string literals have no escape character, so this picks the quote the value lacks.
    /// For example, it's becomes "it's", and a'b"c becomes concat('a',"'",'b"c'). A null value
    /// becomes ''.
    /// </summary>
    private static string XPathLiteral(string value)
    {
      if (value == null) value = string.Empty;
      if (!value.Contains("'")) return "'" + value + "'";
      if (!value.Contains("\"")) return "\"" + value + "\"";
      return "concat('" + value.Replace("'", "',\"'\",'") + "')";
    }

    /// <summary>
    /// Elements that fail to parse are skipped, because parsing has already logged the reason. The
    /// AreBound checks let ApplyHotkeys run repeatedly without creating duplicate bindings.
    /// </summary>
    private void BindActionToHotkey(XmlElement xmlElement)
    {
      var action_name = string.Empty;
      var enabled = false;
      var key = Keys.None;
      var modifier = HotKeyModifiers.None;
      var display_name = string.Empty;
      var aspect_name = string.Empty;
      var global = false;
      //
      if (TryParseActionXml(xmlElement, ref action_name, ref enabled, ref key, ref modifier, ref display_name, ref aspect_name, ref global))
      {
        // An existing hotkey event with the same key and modifiers is reused; otherwise a new one
        // is started at application visibility before anything is bound to it.
        var hotkey_event = EventManager.TryGetEvent(new HotKeyEventDescriptor(key, modifier)) as HotKeyEventDescriptor;
        if (hotkey_event == null)
        {
          hotkey_event = new HotKeyEventDescriptor(key, modifier);
          EventManager.StartFiringEvent(hotkey_event, VisibilityLevel.kAppEventSource);
        }
        if (global == false)
        {
          // A non-global action is bound only if it currently exists; a stale name in the file is
          // skipped without a log entry.
          var action = GetAspectAction(action_name);
          if (action != null)
          {
            if (!EventManager.AreBound(action, hotkey_event))
            {
              var binding = new BindingDescriptor(action, hotkey_event, true);
              binding.Enabled = enabled;
              EventManager.Bind(binding);
            }
          }
        }
        else
        { 
          //Get all actions of this type and bind to the hotkey
          var actions = GetGlobalActions(aspect_name, display_name);
          if (actions.Count > 0)
          {
            foreach (var a in actions)
            { 
              if (!EventManager.AreBound(a, hotkey_event))
              {
                var binding = new BindingDescriptor(a, hotkey_event, true);
                binding.Enabled = enabled;
                EventManager.Bind(binding);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// The result is null when the action is missing or is not an aspect action.
    /// </summary>
    private AspectActionDescriptor GetAspectAction(string actionName)
    {
      var asp_action = EventManager.TryGetAction(new ActionDescriptor(ASPECT_ACTIONS, actionName)) as AspectActionDescriptor;
      return asp_action;
    }

    /// <summary>
    /// The result is always a list, empty when nothing matches, never null. Items in the sink that
    /// are not aspect actions are logged and skipped.
    /// </summary>
    private List<AspectActionDescriptor> GetGlobalActions(string aspectName, string displayedName)
    {
      List<AspectActionDescriptor> ret_val = new List<AspectActionDescriptor>();
      var actions = EventManager.GetSinkActions(ASPECT_ACTIONS);
      foreach (var action in actions)
      {
        var asp_action = action as AspectActionDescriptor;
        if (asp_action != null)
        {
          if (asp_action.DisplayName == displayedName && asp_action.AspectName == aspectName && asp_action.Global) 
            ret_val.Add(asp_action);
        }
        else
          LogMessages.LogError("Wrong action type");
      }
      return ret_val;
    }

    /// <summary>
    /// Each attribute is checked in turn, and the first one that is missing or invalid logs an
    /// error and returns false, so ref arguments may be left partly assigned.
    /// </summary>
    private bool TryParseActionXml(XmlElement xmlElement, ref string name, ref bool enabled, ref Keys keys, ref HotKeyModifiers modifiers, 
      ref string displayedName, ref string aspectName, ref bool global)
    {
      if (xmlElement.Name != ACTION_ELEMENT) 
      {
        LogMessages.LogError(string.Format("Action element is expected but {0} found.", xmlElement.Name)); 
        return false; 
      }
      name = xmlElement.GetAttribute(NAME_ATTRIBUTE);
      if (name == string.Empty) { LogMessages.LogError("No name specified"); return false; }
      displayedName = xmlElement.GetAttribute(DISPLAYED_NAME_ATTRIBUTE);
      if (displayedName == string.Empty) { LogMessages.LogError("No displayed name specified"); return false; }
      aspectName = xmlElement.GetAttribute(ASPECT_ATTRIBUTE);
      if (aspectName == string.Empty) { LogMessages.LogError("No aspect name specified"); return false; }
      var sval = xmlElement.GetAttribute(ENABLED_ATTRIBUTE);
      if (sval == string.Empty) { LogMessages.LogError(string.Format("No enabled defined for {0}.", name)); return false; }
      // bool.TryParse ignores case and surrounding whitespace, so "true" and "True" are both
      // accepted.
      if (bool.TryParse(sval, out enabled) == false) { LogMessages.LogError(string.Format("Wrong  value for enabled:{0}.", sval)); return false; }
      sval = xmlElement.GetAttribute(GLOBAL_ATTRIBUTE);
      if (sval == string.Empty) { LogMessages.LogError(string.Format("No global defined for {0}.", name)); return false; }
      if (bool.TryParse(sval, out global) == false) { LogMessages.LogError(string.Format("Wrong  value for global:{0}.", sval)); return false; }
      sval = xmlElement.GetAttribute(KEY_ATTRIBUTE);
      if (sval == string.Empty) { LogMessages.LogError(string.Format("No key defined for {0}.", name)); return false; }
      var key_conv = new KeysConverter();
      keys = Keys.None;
      try
      {
        // KeysConverter turns text such as "F5" into Keys.F5; text it cannot convert throws, and
        // the element is rejected.
        keys = (Keys)key_conv.ConvertFromString(sval);
      }
      catch (Exception x)
      {
        
        LogMessages.Exception(x, "Wrong value for key" );
        return false;
      }
      sval = xmlElement.GetAttribute(MODIFIER_ATTRIBUTE);
      if (sval == string.Empty) { LogMessages.LogError(string.Format("No modifiers defined for {0}.", name)); return false; }
      modifiers = sval.StringToModifiers();
      // A result of None counts as invalid, so a hotkey stored without modifiers is rejected, just
      // as unreadable modifier text is.
      if (modifiers == HotKeyModifiers.None) { LogMessages.LogError(string.Format("Wrong modifiers value {0}", sval)); return false; }
      return true;
    }

  }
}
