/*
 * Adds a group of model-connector actions to the cost item register and exchanges plain-text HTTP
 * POST messages with a model application at a fixed localhost address. Load hooks a global focus
 * event so that each register dialog's grid selection can be forwarded as SELECT TAG requests
 * keyed by WBS code while the select toggle is on. The two toggle flags are instance fields that
 * the toggle handlers flip and the ribbon check-state lambdas read back. Sync fetches quantities,
 * shows them for confirmation and writes the checked ones back through the factory's data-column
 * event path. Populate sends CREATE DTO messages for the virtual estimate root, then an item's
 * ancestors, the item and its descendants. Every request is built by PrepareAndSendWebRequest, and
 * failures come back as ExternalRequestHelperResult values rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;

using TalvoNix.CostItemServices;
using TalvoNix.CostItemServices.GUI;
using TalvoNix.JobServices;
using TalvoNix.Model.Client.Plugin.GUI;
using TalvoNix.PluginServices;
using TalvoNix.SecurityServices;
using TalvoNix.UserInterface;
using TalvoNix.UtilityServices.Configuration;

using Action = TalvoNix.SecurityServices.Action;

namespace TalvoNix.Model.Client.Plugin
{
    /// <summary>
    /// One instance holds all plugin state: the two toggle flags shared by every register dialog,
    /// and the set of dialogs whose grids it already listens to.
    /// </summary>
    public class ModelClientPluginLoader : IPlugin
    {
        /// <summary>
        /// Identifiers registered with ActionRepository in AddActions and referenced again by the
        /// ribbon buttons in AddRibbonLayout, so both places must use the same strings.
        /// </summary>
        private class ActionID
        {
            public const string ModelConnector = "ModelConnector";
            public const string ToggleSelectInModel = "ToggleSelectInModel";
            public const string ToggleSelectInModelFrameSelected = "ToggleSelectInModelFrameSelected";
            public const string SyncModelQuantities = "SyncModelQuantities";
            public const string PopulateModelCBS = "PopulateModelCBS";
        }

        private const string ModelHost = "localhost:8084";

        private const string GridControlName = "gridCostItems";

        /// <summary>
        /// Attempt count, not retry count: the loops test tryCount++ &lt; 3, so tryCount is 0, 1
        /// and 2 on the passes that run, giving three sends before giving up.
        /// </summary>
        private const int MaxTriesOnKeepAliveFailure = 3;

        /// <summary>
        /// While false, HandleSelectionChanged returns at once and no SELECT TAG traffic is sent;
        /// the ribbon check button mirrors this value.
        /// </summary>
        private bool mIsSelectInModelEnabled = false;

        /// <summary>
        /// Sent as the FrameSelected line of each SELECT TAG message.
        /// </summary>
        private bool mIsSelectInModelFrameSelected = false;

        /// <summary>
        /// Dialogs already subscribed to, so repeated focus events on the same dialog do not add
        /// duplicate SelectionChanged handlers; entries leave the set when the dialog raises
        /// AboutToDispose.
        /// </summary>
        private HashSet<CostItemRegisterDialog> mDialogs = new HashSet<CostItemRegisterDialog>();

        public ModelClientPluginLoader()
        {
        }

        #region IPlugin Members

        /// <summary>
        /// Subscribes to the focus event first, then registers the actions, then builds the ribbon
        /// group whose buttons name those action identifiers.
        /// </summary>
        void IPlugin.Load()
        {
            HDBaseForm.AnyGotFocus += HandleAnyGotFocus;

            AddActions();
            AddRibbonLayout();
        }

        #endregion

        private void AddActions()
        {
            Type cifacType = typeof(CostItemFactoryActionConsumer);

            // The existing Tools action is the parent; the ModelConnector category is nested under
            // it and becomes the parent of the four working actions.
            Action parentCategory = ActionRepository.Instance.GetAction(cifacType, "Tools");

            Action cat = ActionRepository.Instance.Add(cifacType,
                ModelClientPluginLoader.ActionID.ModelConnector,
                parentCategory,
                InterfaceFlags.MenuItem | InterfaceFlags.Ribbon,
                InterfacePriority.High,
                PluginUIContent.ActionCaptionModelConnector,
                "ModelIcon.svg");

            Action tactToggleSelectInModel = ActionRepository.Instance.Add(cifacType,
                ModelClientPluginLoader.ActionID.ToggleSelectInModel,
                cat,
                InterfaceFlags.MenuItem | InterfaceFlags.Ribbon,
                InterfacePriority.Normal,
                PluginUIContent.ActionCaptionToggleSelectInModel);
            tactToggleSelectInModel.ToolBarIndex = -99f;
            tactToggleSelectInModel.ExecuteHandler += HandleToggleSelectInModel;
            // The check state is recomputed from mIsSelectInModelEnabled whenever availability is
            // refreshed; the cast assumes the parent form is an HDBaseForm.
            tactToggleSelectInModel.CustomIsEnabledHandler += ((object o, ActionSettingEventArgs e) =>
            {
                (e.ActionEventArgs.ParentForm as HDBaseForm).ActionManager.SetCheckStatus(e.Action.Identifier, mIsSelectInModelEnabled);
            });

            Action tactToggleSelectInModelFrameSelected = ActionRepository.Instance.Add(cifacType,
                ModelClientPluginLoader.ActionID.ToggleSelectInModelFrameSelected,
                cat,
                InterfaceFlags.MenuItem | InterfaceFlags.Ribbon,
                InterfacePriority.Normal,
                PluginUIContent.ActionCaptionToggleSelectInModelFrameSelected);
            tactToggleSelectInModelFrameSelected.ExecuteHandler += HandleToggleSelectInModelFrameSelected;
            tactToggleSelectInModelFrameSelected.CustomIsEnabledHandler += ((object o, ActionSettingEventArgs e) =>
            {
                (e.ActionEventArgs.ParentForm as HDBaseForm).ActionManager.SetCheckStatus(e.Action.Identifier, mIsSelectInModelFrameSelected);
            });

            // Keys.None means no keyboard shortcut is assigned.
            Action tactSyncModelQuantities = ActionRepository.Instance.Add(cifacType,
            ModelClientPluginLoader.ActionID.SyncModelQuantities,
            cat,
            InterfaceFlags.MenuItem | InterfaceFlags.Ribbon,
            InterfacePriority.Normal,
            PluginUIContent.ActionCaptionSyncModelQuantities,
            Keys.None,
            "ModelClientPluginSync.svg");

            tactSyncModelQuantities.ExecuteHandler += HandleSyncModelQuantities;

            // Unlike the other three, this action also appears in the context menu, and its
            // enabled state comes from HandleIsPopulateModelCbsEnabled.
            Action tactExportCBS = ActionRepository.Instance.Add(cifacType,
                ModelClientPluginLoader.ActionID.PopulateModelCBS,
                cat,
                InterfaceFlags.Ribbon | InterfaceFlags.MenuItem | InterfaceFlags.ContextMenu,
                InterfacePriority.Normal,
                PluginUIContent.ActionCaptionPopulateModelCBS,
                Keys.None,
                "Export.svg");

            tactExportCBS.ExecuteHandler += HandlePopulateModelCBS;
            tactExportCBS.CustomIsEnabledHandler += HandleIsPopulateModelCbsEnabled;
        }

        private void AddRibbonLayout()
        {
            Type criType = typeof(CostItemRegisterDialog);

            // The group lives on the rpAction2 page of the register dialog's ribbon.
            RibbonPageInfo ribbonActionsPage = RibbonUtil.FindPage(criType, "rpAction2");

            RibbonGroupInfo modelConnectorGroup = RibbonUtil.FindGroup(criType, "grpModelConnector");

            // An existing group is reused so the buttons are added to it instead of creating a
            // second group with the same name.
            if (modelConnectorGroup == null)
            {
                modelConnectorGroup = RibbonUtil.AddGroup(ribbonActionsPage, "grpModelConnector", PluginUIContent.ActionCaptionModelConnector, GroupLayoutOption.Default);
            }

            // The two toggles are check buttons whose pressed look follows the
            // CustomIsEnabledHandler lambdas registered in AddActions.
            RibbonUtil.AddButton(modelConnectorGroup, "btnToggleSelectInModel", ModelClientPluginLoader.ActionID.ToggleSelectInModel, PluginUIContent.ActionCaptionToggleSelectInModel, IconSize.Large, null, ControlType.CheckButton, true, false);
            RibbonUtil.AddButton(modelConnectorGroup, "btnToggleSelectInModelFrameSelected", ModelClientPluginLoader.ActionID.ToggleSelectInModelFrameSelected, PluginUIContent.ActionCaptionToggleSelectInModelFrameSelected, IconSize.Large, null, ControlType.CheckButton, true, false);
            RibbonUtil.AddButton(modelConnectorGroup, "btnSyncModelQuantities", ModelClientPluginLoader.ActionID.SyncModelQuantities, PluginUIContent.ActionCaptionSyncModelQuantities, IconSize.Large, null, ControlType.Button, true, true);
            RibbonUtil.AddButton(modelConnectorGroup, "btnPopulateModelCBS", ModelClientPluginLoader.ActionID.PopulateModelCBS, PluginUIContent.ActionCaptionPopulateModelCBS, IconSize.Large, null, ControlType.Button, true, false);
        }

        /// <summary>
        /// Raised for any HDBaseForm gaining focus; only register dialogs are kept, and each is
        /// wired up the first time it gets focus rather than when it is created.
        /// </summary>
        private void HandleAnyGotFocus(object sender, EventArgs e)
        {
            if (sender is CostItemRegisterDialog dialog)
            {
                // If the selection mode is active it's okay because that form was probably triggered by this action.
                // If it's already in the list then don't listen to yet another form 
                if (dialog.IsSelectionModeActive || mDialogs.Contains(dialog) == true)
                {
                    return;
                }

                // This pair of subscriptions is undone in HandleDialogBeforeDispose, which must
                // stay in step with it.
                dialog.GridView.SelectionChanged += HandleSelectionChanged;
                dialog.AboutToDispose += HandleDialogBeforeDispose;
                mDialogs.Add(dialog);
            }
        }
        /// <summary>
        /// Drops both handlers and the set entry so the plugin keeps no reference to a dialog being
        /// disposed; the cast assumes only register dialogs subscribe here.
        /// </summary>
        private void HandleDialogBeforeDispose(object sender, EventArgs e)
        {
            var dialog = (CostItemRegisterDialog)sender;

            dialog.GridView.SelectionChanged -= HandleSelectionChanged;
            dialog.AboutToDispose -= HandleDialogBeforeDispose;
            mDialogs.Remove(dialog);
        }


        /// <summary>
        /// Sends the whole current selection, not just the change: with rows A and B selected, A is
        /// sent with clearPrevious true and B with false, and each row's descendants follow with
        /// false.
        /// </summary>
        private void HandleSelectionChanged(object sender, DevExpress.Data.SelectionChangedEventArgs e)
        {
            if (mIsSelectInModelEnabled == false)
            {
                return;
            }
            if (!(sender is GridViewEx gridView))
            {
                return;
            }

            // A null result stops here; an empty array reaches the loop, sends nothing and leaves
            // the model's selection as it was.
            IEditableObject[] selectedRows = gridView.GridControlEx.GetSelectedRows();
            if (selectedRows == null)
            {
                return;
            }
            bool clearPrevious = true;
            // OfType skips rows that are not cost items, so clearPrevious stays true until the
            // first real cost item is sent.
            foreach (CostItem ci in selectedRows.OfType<CostItem>())
            {
                SelectCostItemInModel(ci, clearPrevious);
                clearPrevious = false;
            }
        }

        /// <summary>
        /// Sends one blocking HTTP request per item in the subtree, depth first; a failure is only
        /// logged, so the rest of the subtree is still sent.
        /// </summary>
        private void SelectCostItemInModel(CostItem ci, bool clearPrevious)
        {
            // The tag is named CBS and carries the WBS code; a null WbsCode would make the
            // dictionary lookup in SetTagValue throw ArgumentNullException.
            TagNameValuePair cbsTag = new TagNameValuePair("CBS", ci.WbsCode);
            // Session, project and version are all passed as empty GUIDs, as in every other
            // request this class builds.
            var helperResult = RequestSelectTag(cbsTag, ModelHost, Guid.Empty.ToString(), mIsSelectInModelFrameSelected, clearPrevious /* clear previous selections */, Guid.Empty, Guid.Empty);
            if (helperResult.Success == false)
            {
                LogManager.Log(Level.Error, helperResult.ErrorMessage);
            }

            foreach (CostItem child in ci.Children)
            {
                SelectCostItemInModel(child, false);
            }
        }

        #region Classes for encapsulating messages

        /// <summary>
        /// Interns tag names and values into integer codes held in static maps shared by every
        /// instance; each new string gets the next code, and Equals and GetHashCode compare codes
        /// instead of strings.
        /// </summary>
        public class TagNameValuePair
        {
            /// <summary>
            /// The code-to-string maps serve the TagName and TagValue getters; the string-to-code
            /// maps serve the setters.
            /// </summary>
            static Dictionary<int, string> mTagNameCodeToStringMap = new Dictionary<int, string>();
            static Dictionary<int, string> mTagValueCodeToStringMap = new Dictionary<int, string>();
            static Dictionary<string, int> mTagNameStringToCodeMap = new Dictionary<string, int>();
            static Dictionary<string, int> mTagValueStringToCodeMap = new Dictionary<string, int>();

            /// <summary>
            /// One lock guards all four static maps, since any thread building or reading a pair
            /// touches them.
            /// </summary>
            static object mMapMutex = new object();

            public TagNameValuePair(string tagName, string tagValue)
            {
                SetTagName(tagName);
                SetTagValue(tagValue);
            }

            public TagNameValuePair()
            {
                SetTagName(string.Empty);
                SetTagValue(string.Empty);
            }

            public string TagName
            {
                get
                {
                    lock (mMapMutex)
                    {
                        // A code outside 0..Count-1, such as -1 set through the public setter,
                        // yields the literal ERROR instead of throwing.
                        return ((TagNameLookupCode < 0) || (TagNameLookupCode >= mTagNameCodeToStringMap.Count)) ?
                            "ERROR"
                            : mTagNameCodeToStringMap[TagNameLookupCode];
                    }
                }
            }

            public string TagValue
            {
                get
                {
                    lock (mMapMutex)
                    {
                        return ((TagValueLookupCode < 0) || (TagValueLookupCode >= mTagValueCodeToStringMap.Count)) ?
                            "ERROR"
                            : mTagValueCodeToStringMap[TagValueLookupCode];
                    }
                }
            }

            /// <summary>
            /// Public setters allow any code; only the range check in the getters protects against
            /// codes that were never registered.
            /// </summary>
            public int TagNameLookupCode { get; set; }
            public int TagValueLookupCode { get; set; }

            /// <summary>
            /// The map count before insertion becomes the new code, so codes stay dense from 0:
            /// with three names registered, the next new name gets code 3. Both maps are only added
            /// to here, which keeps them in step.
            /// </summary>
            private void SetTagName(string tagName)
            {
                lock (mMapMutex)
                {
                    if (!mTagNameStringToCodeMap.ContainsKey(tagName))
                    {
                        int nextCode = mTagNameStringToCodeMap.Count;
                        mTagNameStringToCodeMap[tagName] = nextCode;
                        mTagNameCodeToStringMap[nextCode] = tagName;
                    }
                    TagNameLookupCode = mTagNameStringToCodeMap[tagName];
                }
            }

            /// <summary>
            /// Same scheme as SetTagName but with its own maps, so a name and a value with equal
            /// text can hold different codes.
            /// </summary>
            private void SetTagValue(string tagValue)
            {
                lock (mMapMutex)
                {
                    if (!mTagValueStringToCodeMap.ContainsKey(tagValue))
                    {
                        int nextCode = mTagValueStringToCodeMap.Count;
                        mTagValueStringToCodeMap[tagValue] = nextCode;
                        mTagValueCodeToStringMap[nextCode] = tagValue;
                    }

                    TagValueLookupCode = mTagValueStringToCodeMap[tagValue];
                }
            }

            /// <summary>
            /// Because each string maps to one code, equal codes mean equal ordinal strings in both
            /// name and value.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj == null)
                    return false;

                if (!(obj is TagNameValuePair))
                    return false;

                TagNameValuePair nvp = obj as TagNameValuePair;

                if (TagNameLookupCode != nvp.TagNameLookupCode)
                    return false;
                if (TagValueLookupCode != nvp.TagValueLookupCode)
                    return false;

                return true;
            }

            public override int GetHashCode()
            {
                // XOR of the two codes, e.g. name code 1 and value code 2 give 3; Equals settles
                // any collision.
                return TagNameLookupCode ^ TagValueLookupCode;
            }

            public override string ToString()
            {
                // Produces text such as [CBS | 1.2], going through the getters so bad codes print
                // as ERROR.
                return string.Format("[{0} | {1}]", TagName, TagValue);
            }

            /// <summary>
            /// Built during type initialisation, so the empty string is registered as both a name
            /// and a value before any other pair.
            /// </summary>
            public static readonly TagNameValuePair NullTag = new TagNameValuePair();
        }

        /// <summary>
        /// Immutable outcome of one exchange: Success with the response body, or failure with a
        /// message and an empty Response.
        /// </summary>
        public class ExternalRequestHelperResult
        {
            public ExternalRequestHelperResult(bool success, string response, string errorMessage)
            {
                Success = success;
                Response = response;
                ErrorMessage = errorMessage;
            }

            public bool Success { get; }
            public string Response { get; }
            public string ErrorMessage { get; }

            public static ExternalRequestHelperResult NoError(string response)
            {
                return new ExternalRequestHelperResult(true, response, string.Empty);
            }

            /// <summary>
            /// The timeout and no-contact messages come from localized resources; other failures
            /// carry the server text or the exception message.
            /// </summary>
            public static ExternalRequestHelperResult Error_NoContact()
            {
                return new ExternalRequestHelperResult(false, string.Empty, PluginUIContent.ErrorCannotConnectToModel);
            }

            public static ExternalRequestHelperResult Error_Timeout()
            {
                return new ExternalRequestHelperResult(false, string.Empty, PluginUIContent.ErrorTimeoutConnectingToModel);
            }

            public static ExternalRequestHelperResult Error(string errorMessage)
            {
                return new ExternalRequestHelperResult(false, string.Empty, errorMessage);
            }

            public static ExternalRequestHelperResult Error_Exception(Exception ex)
            {
                return new ExternalRequestHelperResult(false, string.Empty, ex.Message);
            }
        }

        #endregion

        #region Wire Messages to Model

        /// <summary>
        /// Builds a SELECT TAG message of key=value lines ending in line breaks; the GUIDs are
        /// wrapped in braces by the doubled braces in the interpolation.
        /// </summary>
        private ExternalRequestHelperResult RequestSelectTag(TagNameValuePair tag, string hostStr, string sessionIdStr, bool frameSelected, bool clearPreviousSelection, Guid projectId, Guid projectVersion)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SELECT TAG");
            sb.AppendLine($"ProjectId={{{projectId.ToString()}}}");
            sb.AppendLine($"VersionId={{{projectVersion.ToString()}}}");
            if (frameSelected) sb.AppendLine($"FrameSelected=true"); else sb.AppendLine($"FrameSelected=false");
            if (clearPreviousSelection) sb.AppendLine($"ClearPreviousSelection=true"); else sb.AppendLine($"ClearPreviousSelection=false");
            sb.AppendLine($"ClearSelectionOnMissingTag=true");
            sb.Append($"tagName="); sb.AppendLine(tag.TagName);
            sb.Append($"tagValue="); sb.AppendLine(tag.TagValue);
            // ASCII encoding turns any non-ASCII character in a WBS code or value into a question
            // mark before sending.
            var msg_encoding = new ASCIIEncoding();
            byte[] msg = msg_encoding.GetBytes(sb.ToString());

            int tryCount = 0;
            Exception lastException = null;
            // Only a keep-alive failure goes round again; connect failures, timeouts, other web
            // errors and non-OK replies end the loop at once. If all three attempts hit keep-alive
            // failures, the last of those exceptions is reported.
            while (tryCount++ < MaxTriesOnKeepAliveFailure)
            {
                try
                {
                    string resStr;
                    // GetResponse throws WebException for error HTTP statuses, so those land in
                    // the catch below rather than in the OK check.
                    using (var res = PrepareAndSendWebRequest(hostStr, sessionIdStr, msg).GetResponse())
                    {
                        resStr = new StreamReader(res.GetResponseStream()).ReadToEnd();
                        res.Close();
                    }

                    // A successful reply must begin with OK; otherwise the whole body becomes the
                    // error message.
                    if (!resStr.StartsWith("OK"))
                    {
                        return ExternalRequestHelperResult.Error(resStr);
                    }

                    // Should have the tags we're looking for in resStr
                    return ExternalRequestHelperResult.NoError(resStr);
                }
                catch (System.Net.WebException webEx)
                {
                    if (webEx.Status == WebExceptionStatus.ConnectFailure)
                    {
                        return ExternalRequestHelperResult.Error_NoContact();
                    }
                    if (webEx.Status == WebExceptionStatus.Timeout)
                    {
                        return ExternalRequestHelperResult.Error_Timeout();
                    }
                    if (webEx.Status.Equals(WebExceptionStatus.KeepAliveFailure))
                    {
                        lastException = webEx;
                        continue;
                    }
                    return ExternalRequestHelperResult.Error_Exception(webEx);
                }
                catch (Exception ex)
                {
                    return ExternalRequestHelperResult.Error_Exception(ex);
                }
            }
            return ExternalRequestHelperResult.Error_Exception(lastException);
        }

        /// <summary>
        /// Sends a single-line GET SELECTED TAGS message once, with no keep-alive retry and no OK
        /// check, so any body counts as success.
        /// </summary>
        private ExternalRequestHelperResult RequestGetSelectedTags(string hostStr, string sessionIdStr)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("GET SELECTED TAGS");
            var msg_encoding = new ASCIIEncoding();
            byte[] msg = msg_encoding.GetBytes(sb.ToString());

            try
            {
                string resStr;
                using (var res = PrepareAndSendWebRequest(hostStr, sessionIdStr, msg).GetResponse())
                {
                    resStr = new StreamReader(res.GetResponseStream()).ReadToEnd();
                    res.Close();
                }

                // Should have the tags we're looking for in resStr
                return ExternalRequestHelperResult.NoError(resStr);
            }
            catch (System.Net.WebException webEx)
            {
                if (webEx.Status == WebExceptionStatus.ConnectFailure)
                {
                    return ExternalRequestHelperResult.Error_NoContact();
                }
                if (webEx.Status == WebExceptionStatus.Timeout)
                {
                    return ExternalRequestHelperResult.Error_Timeout();
                }
                return ExternalRequestHelperResult.Error_Exception(webEx);
            }
            catch (Exception ex)
            {
                return ExternalRequestHelperResult.Error_Exception(ex);
            }
        }

        /// <summary>
        /// Builds a CREATE DTO message with the same retry and OK rules as RequestSelectTag;
        /// selector lines are added only for non-group items.
        /// </summary>
        private ExternalRequestHelperResult SendCostItemDTO(CostItem ci, string dtoName, Guid dtoUid, string dtoDescription, string dtoParentName, Guid? dtoParentUid, bool isGroup, string units, string hostStr, string sessionIdStr, Guid projectId, Guid projectVersion)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("CREATE DTO");
            sb.AppendLine($"ProjectId={{{projectId.ToString()}}}");
            sb.AppendLine($"VersionId={{{projectVersion.ToString()}}}");
            sb.Append($"DtoName="); sb.AppendLine(dtoName);
            sb.Append($"DtoUid="); sb.AppendLine(dtoUid.ToString());
            sb.Append($"DtoDescription="); sb.AppendLine(dtoDescription);
            sb.Append($"DtoParentName="); sb.AppendLine(dtoParentName);
            // An empty value marks a top-level entry; a present GUID is written without braces,
            // unlike ProjectId and VersionId.
            sb.Append($"DtoParentUid="); sb.AppendLine(dtoParentUid == null ? "" : dtoParentUid.ToString());
            sb.Append($"DtoIsGroup="); sb.AppendLine(isGroup ? "true" : "false");
            sb.Append($"Units="); sb.AppendLine(units);

            // Each of the four selector lines is independent: if only UserDefined12 is non-empty,
            // only Selector01Name is sent.
            if (!isGroup && ci != null)
            {
                if (ci.UserDefined12 != null && ci.UserDefined12.Length > 0)
                {
                    sb.Append($"Selector01Name="); sb.AppendLine(ci.UserDefined12);
                }
                if (ci.UserDefined13 != null && ci.UserDefined13.Length > 0)
                {
                    sb.Append($"Selector01Value="); sb.AppendLine(ci.UserDefined13);
                }
                if (ci.UserDefined14 != null && ci.UserDefined14.Length > 0)
                {
                    sb.Append($"Selector02Name="); sb.AppendLine(ci.UserDefined14);
                }
                if (ci.UserDefined15 != null && ci.UserDefined15.Length > 0)
                {
                    sb.Append($"Selector02Value="); sb.AppendLine(ci.UserDefined15);
                }
            }

            var msg_encoding = new ASCIIEncoding();
            byte[] msg = msg_encoding.GetBytes(sb.ToString());

            int tryCount = 0;
            Exception lastException = null;
            while (tryCount++ < MaxTriesOnKeepAliveFailure)
            {
                try
                {
                    string resStr;
                    using (var res = PrepareAndSendWebRequest(hostStr, sessionIdStr, msg).GetResponse())
                    {
                        resStr = new StreamReader(res.GetResponseStream()).ReadToEnd();
                        res.Close();
                    }

                    if (!resStr.StartsWith("OK"))
                    {
                        return ExternalRequestHelperResult.Error(resStr);
                    }

                    return ExternalRequestHelperResult.NoError(resStr);
                }
                catch (System.Net.WebException webEx)
                {
                    if (webEx.Status == WebExceptionStatus.ConnectFailure)
                    {
                        return ExternalRequestHelperResult.Error_NoContact();
                    }
                    if (webEx.Status == WebExceptionStatus.Timeout)
                    {
                        return ExternalRequestHelperResult.Error_Timeout();
                    }
                    if (webEx.Status.Equals(WebExceptionStatus.KeepAliveFailure))
                    {
                        lastException = webEx;
                        continue;
                    }
                    return ExternalRequestHelperResult.Error_Exception(webEx);
                }
                catch (Exception ex)
                {
                    return ExternalRequestHelperResult.Error_Exception(ex);
                }
            }
            return ExternalRequestHelperResult.Error_Exception(lastException);
        }

        /// <summary>
        /// Writes the body and closes the request stream here, so callers only call GetResponse. A
        /// new MessageId is generated on every call, so each retry carries a different one.
        /// </summary>
        private static HttpWebRequest PrepareAndSendWebRequest(string host, string sessionId, byte[] data)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://" + host + "/ExternalRequest");
            req.Method = "POST";
            req.ContentType = "text/plain";
            // ContentLength must equal the byte count written below, or the framework rejects the
            // write.
            req.ContentLength = data.Length;

            // Client hates Keep Alive after receiving many of these requests
            req.KeepAlive = false;

            req.UserAgent = "VEO-Web"; // Seems to work with Model everything else didn't lol
            req.Headers.Set("SessionId", sessionId);
            req.Headers.Set("MessageId", Guid.NewGuid().ToString());
            // Opening the request stream connects to the host, so a ConnectFailure can be thrown
            // here; every caller invokes this inside its own try block.
            Stream requestStream = req.GetRequestStream();
            requestStream.Write(data, 0, data.Length);
            requestStream.Close();
            return req;
        }

        #endregion

        #region GUI

        /// <summary>
        /// The action is enabled only when at least one object is selected; the cast assumes the
        /// register raises business-object event args.
        /// </summary>
        private void HandleIsPopulateModelCbsEnabled(object sender, ActionSettingEventArgs e)
        {
            var cbsArgs = (BusinessObjectActionEventArgs)e.ActionEventArgs;
            e.Setting = !cbsArgs.IsEmptySelection;
        }

        private void HandleToggleSelectInModel(object sender, ActionEventArgs e)
        {
            // Turning the flag on does not send the current selection; nothing is sent until the
            // next selection change.
            mIsSelectInModelEnabled = !mIsSelectInModelEnabled;
            // Update ribbon state
            (e.ParentForm as HDBaseForm).ActionManager.UpdateActionAvailability();
        }
        private void HandleToggleSelectInModelFrameSelected(object sender, ActionEventArgs e)
        {
            mIsSelectInModelFrameSelected = !mIsSelectInModelFrameSelected;
            // Update ribbon state
            (e.ParentForm as HDBaseForm).ActionManager.UpdateActionAvailability();
        }

        /// <summary>
        /// Fetches quantities, parses them into a map keyed by cost item id, lets the user pick
        /// rows in SyncModelQuantitiesForm, and writes the picked values as take-off quantities.
        /// </summary>
        private void HandleSyncModelQuantities(object sender, ActionEventArgs e)
        {
            BusinessObjectActionEventArgs boae = (BusinessObjectActionEventArgs)e;

            // Fetch estimate quantities from Model
            var helperResult = RequestQuantitiesFromModel(ModelHost, Guid.Empty.ToString());
            if (helperResult.Success == false)
            {
                LogManager.Log(Level.Critical, helperResult.ErrorMessage);
                return;
            }

            // The parser below assumes the first line is the OK status and starts reading at the
            // second.
            if (!helperResult.Response.StartsWith("OK"))
            {
                LogManager.Log(Level.Critical, "Unexpected response");
                return;
            }

            // Format of 1 result is:
            //  CBS=WbsCode
            //  QTY=0.00
            //  Units=meters

            // Do parsing to put results in a dictionary

            Dictionary<Guid, string[]> costItemValues = new Dictionary<Guid, string[]>();

            // Records are read three lines at a time, and each line counts only if it has the
            // expected prefix. For OK, CBS=<id>, QTY=12.5, Units=m, then an empty element from the
            // final line break, lines one to three form one record; the empty element is read
            // alone, matches nothing and ends the loop.
            string CBS_QUALIFIER = "CBS=";
            string QTY_QUALIFIER = "QTY=";
            string UNIT_QUALIFIER = "Units=";

            var inputLines = helperResult.Response.Split(new[] { "\r\n" }, StringSplitOptions.None);
            int inputLinesIndex = 1; // Skip "OK\r\n"
            while (inputLinesIndex < inputLines.Length)
            {
                string strCBS = "";
                string strQTY = "";
                string strUnits = "";

                // Get CBS, QTY and Unit info...
                string testLine = inputLines[inputLinesIndex++];
                if (testLine.StartsWith(CBS_QUALIFIER)) strCBS = testLine.Substring(CBS_QUALIFIER.Length);
                // At the end of input testLine keeps its previous text, which cannot start with
                // the next prefix, so the field stays empty.
                if (inputLinesIndex < inputLines.Length) testLine = inputLines[inputLinesIndex++];
                if (testLine.StartsWith(QTY_QUALIFIER)) strQTY = testLine.Substring(QTY_QUALIFIER.Length);
                if (inputLinesIndex < inputLines.Length) testLine = inputLines[inputLinesIndex++];
                if (testLine.StartsWith(UNIT_QUALIFIER)) strUnits = testLine.Substring(UNIT_QUALIFIER.Length);

                // We may receive CBS with non-Guid keys so we need to check that we are parsing only for Guid CostItemIds.
                if (Guid.TryParse(strCBS, out Guid parseGuidRes) && strQTY.Length > 0)
                {
                    CostItem ci = CostItemFactory.GetFactory().GetCostItem(boae.Job, parseGuidRes);
                    if (ci != null)
                    {
                        // Array layout used by the form and the write-back: [0] WBS code, [1]
                        // description, [2] model quantity text, [3] current take-off quantity, [4]
                        // units. A GUID repeated in the reply makes Add throw ArgumentException,
                        // which this handler does not catch.
                        costItemValues.Add(parseGuidRes, new[] { ci.WbsCode, ci.Description, strQTY, ci.TakeOffQuantity.ToString(), strUnits });
                    }
                    else
                    {
                        LogManager.Log(Level.Critical, $"Unable to find CostItem: {parseGuidRes.ToString()}");
                    }
                }
            }

            // Show the result in a GUI
            var form = new SyncModelQuantitiesForm();
            form.Prep(costItemValues);

            // The dialog's owner is the grid's form when there is one, otherwise the main dialog.
            if (form.ShowDialog(GetForm(boae)) == DialogResult.OK)
            {
                // Copy checked values to CostItem
                foreach (var entry in costItemValues.OrderBy((KeyValuePair<Guid, string[]> entry) => { return HiddenSortHelper.GetSortableCode(entry.Value[0]); }))
                {
                    Guid costItemId = entry.Key;
                    var miniCI = entry.Value;
                    if (form.IsCostItemChecked(costItemId))
                    {
                        // The item is fetched again by id; the quantity text in miniCI[2] is
                        // parsed with invariant culture, so 12.5 reads as twelve and a half in any
                        // locale, and non-numeric text throws FormatException out of this handler.
                        CostItem ci = CostItemFactory.GetFactory().GetCostItem(boae.Job, costItemId);
                        if (ci != null)
                        {
                            // Analog to CostItemFactory.LoadModelQuantitiesFromMS2 we can use the dataColumnEvent mechanism to load up the parameter. We are the inputSource so we can disregard the input source as null.
                            Quantity newTakeoffQuantity = new Quantity(ci, Convert.ToDouble(miniCI[2], System.Globalization.CultureInfo.InvariantCulture));

                            // We actually need to use ProcessDataColumnEvent or things like dependencies will not work correctly
                            CostItemFactory.GetFactory().ProcessDataColumnEvent(ci, "TakeOffQuantity", newTakeoffQuantity, InputSource.User, out _);
                        }
                        else
                        {
                            LogManager.Log(Level.Critical, $"Unable to load CostItem: {costItemId.ToString()}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same retry and OK rules as RequestSelectTag, with a single-line REQUEST ESTIMATE
        /// QUANTITIES message.
        /// </summary>
        private ExternalRequestHelperResult RequestQuantitiesFromModel(string hostStr, string sessionIdStr)
        {
            var sb = new StringBuilder();
            sb.AppendLine("REQUEST ESTIMATE QUANTITIES");
            var msg_encoding = new ASCIIEncoding();
            byte[] msg = msg_encoding.GetBytes(sb.ToString());

            int tryCount = 0;
            Exception lastException = null;
            while (tryCount++ < MaxTriesOnKeepAliveFailure)
            {
                try
                {
                    string resStr;
                    using (var res = PrepareAndSendWebRequest(hostStr, sessionIdStr, msg).GetResponse())
                    {
                        resStr = new StreamReader(res.GetResponseStream()).ReadToEnd();
                        res.Close();
                    }

                    if (!resStr.StartsWith("OK"))
                    {
                        return ExternalRequestHelperResult.Error(resStr);
                    }

                    return ExternalRequestHelperResult.NoError(resStr);
                }
                catch (System.Net.WebException webEx)
                {
                    if (webEx.Status == WebExceptionStatus.ConnectFailure)
                    {
                        return ExternalRequestHelperResult.Error_NoContact();
                    }
                    if (webEx.Status == WebExceptionStatus.Timeout)
                    {
                        return ExternalRequestHelperResult.Error_Timeout();
                    }
                    if (webEx.Status.Equals(WebExceptionStatus.KeepAliveFailure))
                    {
                        lastException = webEx;
                        continue;
                    }
                    return ExternalRequestHelperResult.Error_Exception(webEx);
                }
                catch (Exception ex)
                {
                    return ExternalRequestHelperResult.Error_Exception(ex);
                }
            }
            return ExternalRequestHelperResult.Error_Exception(lastException);
        }

        /// <summary>
        /// Sends each selected cost item with its ancestors and descendants. The first failure
        /// stops the remaining items and shows its message, and the success box appears only if all
        /// items were sent; exceptions other than ApplicationException are not caught here.
        /// </summary>
        private void HandlePopulateModelCBS(object sender, ActionEventArgs e)
        {
            var cbsArgs = (BusinessObjectActionEventArgs)e;
            if (cbsArgs.IsEmptySelection)
            {
                return;
            }

            try
            {
                foreach (CostItem ci in cbsArgs.SelectedObjects.OfType<CostItem>())
                {
                    CreateCostItemDTO(ci, true);
                }
            }
            catch (ApplicationException aex)
            {
                UserInterface.Utility.MessageBoxShow(GetForm(cbsArgs), aex.Message, UserInterface.UIContent.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            UserInterface.Utility.MessageBoxShow(GetForm(cbsArgs), "Selected CBS sent to Model", UserInterface.UIContent.SuccessExclamation, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Send order is the virtual estimate root, the ancestors from the top down, the item, then
        /// its descendants depth first. Selecting 1.2.3 sends Estimate, 1, 1.2, 1.2.3 and then the
        /// children of 1.2.3. Any failed send is logged and rethrown as ApplicationException for
        /// HandlePopulateModelCBS to report.
        /// </summary>
        private void CreateCostItemDTO(CostItem ci, bool createParents)
        {
            if (ci == null)
            {
                // Estimate OR Job root node and has no parent
                return;
            }

            ExternalRequestHelperResult helperResult;
            if (createParents)
            {
                // Always send down a fake estimate version so it gets created (Model will ignore it if it already exists)
                helperResult = PrepareAndSendDTO(null, true, "");
                if (helperResult.Success == false)
                {
                    LogManager.Log(Level.Error, helperResult.ErrorMessage);
                    throw new ApplicationException(helperResult.ErrorMessage);
                }

                // When sending down child elements of a CBS, we have to make sure that all the parent CBS elements exist in Model, otherwise the child will bind to its parent and "steal" its name
                List<CostItem> parents = new List<CostItem>();
                // The walk stops at a job item or at the top; inserting at index 0 gives
                // root-first order, e.g. parents 1.2 then 1 become [1, 1.2].
                CostItem walker = ci.ParentCostItem;
                while (walker != null)
                {
                    if (walker.IsJobItem)
                    {
                        walker = null;
                    }
                    else
                    {
                        parents.Insert(0, walker);
                        walker = walker.ParentCostItem;
                    }
                }

                foreach (CostItem parent in parents)
                {
                    helperResult = PrepareAndSendDTO(parent, true, "");
                    if (helperResult.Success == false)
                    {
                        LogManager.Log(Level.Error, helperResult.ErrorMessage);
                        throw new ApplicationException(helperResult.ErrorMessage);
                    }
                }
            }

            // Send down the object itself
            helperResult = PrepareAndSendDTO(ci, ci.Children.Count > 0, ci.UnitOfMeasure.ToString());
            // An item counts as a group when it has children, and its units come from
            // UnitOfMeasure.
            if (helperResult.Success == false)
            {
                LogManager.Log(Level.Error, helperResult.ErrorMessage);
                throw new ApplicationException(helperResult.ErrorMessage);
            }

            // Recurse on Children
            foreach (CostItem child in ci.Children)
            {
                // createParents is false because this item, the child's parent, was just sent, so
                // each child sends only itself and its own subtree.
                CreateCostItemDTO(child, false);
            }
        }

        /// <summary>
        /// Maps a cost item to CREATE DTO fields. Null stands for the virtual Estimate root, which
        /// has no parent. A top-level item, one whose parent is the job item or absent, gets
        /// Estimate as its parent; a deeper item names its parent's WBS code and ParentUID, e.g.
        /// 1.2 under 1 gets DtoParentName=1.
        /// </summary>
        private ExternalRequestHelperResult PrepareAndSendDTO(CostItem ci, bool isGroup, string units)
        {
            string virtualEstimateName = "Estimate";
            Guid virtualEstimateUid = Guid.Empty;

            string parentName = "";
            Guid? parentUid = null;

            // A CBS would have a parentName of "Estimate" when the ParentCostItem is the job root and when ci is null
            string dtoName = virtualEstimateName;
            Guid dtoUid = virtualEstimateUid;
            string dtoDescription = "";
            if (ci != null)
            {
                // Not null means it isn't the job root
                parentName = virtualEstimateName;
                parentUid = virtualEstimateUid;

                dtoName = ci.WbsCode;
                dtoUid = ci.UID;
                dtoDescription = ci.Description;
                if (ci.ParentCostItem != null && !ci.ParentCostItem.IsJobItem)
                {
                    parentName = ci.ParentCostItem.WbsCode;
                    parentUid = ci.ParentUID;
                }
            }

            return SendCostItemDTO(ci, dtoName, dtoUid, dtoDescription, parentName, parentUid, isGroup, units, ModelHost, Guid.Empty.ToString(), Guid.Empty, Guid.Empty);
        }

        /// <summary>
        /// The owning form of the grid that raised the action, or the main dialog when there is no
        /// grid or it has no form.
        /// </summary>
        private static Form GetForm(BusinessObjectActionEventArgs e)
        {
            return e.Grid?.FindForm() ?? e.GetMainDialog();
        }
        #endregion

    }
}
