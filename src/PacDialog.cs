/*
 * Shows message boxes and free-form dialogs for a DTM, either on a local PrivateUserForm or
 * through the frame application's IFdtDialog container. The constructor keeps the container only
 * when it implements IFdtDialog, and each container call is skipped when it does not. The
 * message-box overloads all funnel into the seven-argument FdtMessageBox, filling in the assembly
 * name as caption or null as edit value. That method uses the local form when an edit value is
 * supplied and the module allows private dialogs. Otherwise it builds an FDT user-message XML
 * request, sends it through the container's UserDialog and maps the reply's button name back to
 * MSGBOXBTN. Release clears both references.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using Jigfdt.Fdt100;
using ZenbeFen.BaseDefinitions;
using ZenbeFen.Tracer;
using CWBaseDefinitions;

namespace CyleNor
{
	/// <summary>
	/// DTM User Interface
	/// </summary>
	public class PacDialog
	{
		/// <summary>
		/// Null when the container does not implement IFdtDialog; the container paths test it
		/// before use.
		/// </summary>
		private IFdtDialog _FdtDialog = null;
		/// <summary>
		/// Supplies the system tag, assembly name, device name, tracer and private-dialog switch
		/// used below.
		/// </summary>
		private CWBaseDTM _DTMModule = null;

		protected CWTracer Tracer
		{
			get 
			{
				// Delegates to the module's tracer on each access rather than caching one.
				return _DTMModule.Tracer;
			}
		}

		internal PacDialog(CWBaseDTM DTMModule, IFdtContainer pContainer)
		{
			// A container without IFdtDialog is still accepted; requests meant for the frame are
			// then skipped and callers get their defaults back.
			if (pContainer is IFdtDialog)
			{
				_FdtDialog =(IFdtDialog)pContainer;
			}

			_DTMModule = DTMModule;
		}

		internal void Release()
		{
			// Drops the container and module references so this object no longer holds either.
			_FdtDialog = null;
			_DTMModule = null;
		}

		/// <summary>
		/// This method provides a user dialog
		/// </summary>
		/// <param name="strDialogData">dialog data to be rendered</param>
		/// <param name="strResult"></param>
		/// <returns></returns>
		public bool UserDialog(string strDialogData, ref string strResult)
		{
			// The request text is passed to the frame unchanged, tagged with the module's system
			// tag; without a container dialog, strResult keeps the caller's value.
			bool bResult = false;
				if(_FdtDialog != null)
					strResult = _FdtDialog.UserDialog(_DTMModule.SystemTag, strDialogData);
				bResult = true;
			
			return bResult;
		}

		/// <summary>
		/// Shows a message box captioned with the assembly name.
		/// </summary>
		/// <param name="strText"></param>
		/// <param name="msgBoxType"></param>
		/// <param name="msgBoxBtnGroup"></param>
		/// <param name="btnDefault"></param>
		/// <returns></returns>
		public MSGBOXBTN FdtMessageBox(
			string strText,
			MSGBOXTYPE msgBoxType,
			MSGBOXBTNGROUP msgBoxBtnGroup,
			MSGBOXBTN btnDefault)
		{
			object obsoleteAttribute;
			// No edit value is passed, so this overload goes down the container XML path and never
			// opens the local form.
			return FdtMessageBox(_DTMModule.AssemblyName, strText, msgBoxType, msgBoxBtnGroup, btnDefault, null, out obsoleteAttribute);
		}

		/// <summary>
		/// Shows a message box with the given caption.
		/// </summary>
		/// <param name="strCaption"></param>
		/// <param name="strText"></param>
		/// <param name="msgBoxType"></param>
		/// <param name="msgBoxBtnGroup"></param>
		/// <param name="btnDefault"></param>
		/// <returns></returns>
		public MSGBOXBTN FdtMessageBox(
			string strCaption,
			string strText,
			MSGBOXTYPE msgBoxType,
			MSGBOXBTNGROUP msgBoxBtnGroup,
			MSGBOXBTN btnDefault)
		{
			// A null edit value forces the container path; the same local is both input and out
			// argument, and its returned value is discarded.
			object obsoleteAttribute = null;
			return FdtMessageBox(strCaption, strText, msgBoxType, msgBoxBtnGroup, btnDefault, obsoleteAttribute, out obsoleteAttribute);
		}

		/// <summary>
		/// Shows a message box with an edit value, captioned with the assembly name.
		/// </summary>
		/// <param name="strText"></param>
		/// <param name="msgBoxType"></param>
		/// <param name="msgBoxBtnGroup"></param>
		/// <param name="btnDefault"></param>
		/// <param name="defaultEditValue"></param>
		/// <param name="resultEditValue"></param>
		/// <returns></returns>
		public MSGBOXBTN FdtMessageBox(
			string strText,
			MSGBOXTYPE msgBoxType,
			MSGBOXBTNGROUP msgBoxBtnGroup,
			MSGBOXBTN btnDefault,
			object defaultEditValue,
			out object resultEditValue)
		{
			// Only the caption is filled in; a non-null default can select the local form.
			return FdtMessageBox(_DTMModule.AssemblyName, strText, msgBoxType, msgBoxBtnGroup, btnDefault, defaultEditValue, out resultEditValue);
		}
		/// <summary>
		/// Shows a message box with an optional edit value.
		/// </summary>
		/// <param name="strCaption"></param>
		/// <param name="strText"></param>
		/// <param name="msgBoxType"></param>
		/// <param name="msgBoxBtnGroup"></param>
		/// <param name="btnDefault"></param>
		/// <param name="defaultEditValue"></param>
		/// <param name="resultEditValue"></param>
		/// <returns></returns>
		public MSGBOXBTN FdtMessageBox(
			string strCaption,
			string strText,
			MSGBOXTYPE msgBoxType,
			MSGBOXBTNGROUP msgBoxBtnGroup,
			MSGBOXBTN btnDefault,
			object defaultEditValue,
			out object resultEditValue)
		{
			// Both outputs start at the caller's defaults, so any path that does not set them
			// hands the defaults back.
			MSGBOXBTN result = btnDefault;
			resultEditValue = defaultEditValue;
			// The local form is used only when there is a value to edit and the module permits
			// private dialogs; otherwise the request goes to the frame container.
			if (defaultEditValue != null && _DTMModule.IsPrivateDialogEnabled)
			{
				PrivateUserForm dialog = new PrivateUserForm();
				// Index of the default button among the form's three slots, 1 to 3; it stays 0
				// when btnDefault is not in the chosen group, for example BTN_OK with
				// BUTTONS_YESNOCANCEL.
				int defaultButton = 0;

				// Each group fills the three slots from left to right with DialogResult values,
				// using None for an unused slot; a group not listed here leaves the form without
				// dialog data.
				switch (msgBoxBtnGroup)
				{
					case MSGBOXBTNGROUP.BUTTONS_ABORTRETRYIGNORE:
						switch (btnDefault)
						{
							case MSGBOXBTN.BTN_ABORT:
								defaultButton = 1;
								break;
							case MSGBOXBTN.BTN_RETRY:
								defaultButton = 2;
								break;
							case MSGBOXBTN.BTN_IGNORE:
								defaultButton = 3;
								break;
						}
						dialog.SetDialogData(strText,
							defaultEditValue.ToString(),
							DialogResult.Abort,
							DialogResult.Retry,
							DialogResult.Ignore,
							defaultButton);
						break;
					case MSGBOXBTNGROUP.BUTTONS_OK:
						// The single OK button sits in the middle slot, so its default index is 2
						// rather than 1.
						if (btnDefault == MSGBOXBTN.BTN_OK)
							defaultButton = 2;

						dialog.SetDialogData(strText,
							defaultEditValue.ToString(),
							DialogResult.None,
							DialogResult.OK,
							DialogResult.None,
							defaultButton);
						break;
					case MSGBOXBTNGROUP.BUTTONS_OKCANCEL:
						switch (btnDefault)
						{
							case MSGBOXBTN.BTN_OK:
								defaultButton = 1;
								break;
							case MSGBOXBTN.BTN_CANCEL:
								defaultButton = 3;
								break;
						}							
						dialog.SetDialogData(strText,
							defaultEditValue.ToString(),
							DialogResult.OK,
							DialogResult.None,
							DialogResult.Cancel,
							defaultButton);
						break;
					case MSGBOXBTNGROUP.BUTTONS_RETRYCANCEL:
						switch (btnDefault)
						{
							case MSGBOXBTN.BTN_RETRY:
								defaultButton = 1;
								break;
							case MSGBOXBTN.BTN_CANCEL:
								defaultButton = 3;
								break;
						}							
						dialog.SetDialogData(strText,
							defaultEditValue.ToString(),
							DialogResult.Retry,
							DialogResult.None,
							DialogResult.Cancel,
							defaultButton);
						break;
					case MSGBOXBTNGROUP.BUTTONS_YESNO:
						switch (btnDefault)
						{
							case MSGBOXBTN.BTN_YES:
								defaultButton = 1;
								break;
							case MSGBOXBTN.BTN_NO:
								defaultButton = 3;
								break;
						}							
						dialog.SetDialogData(strText,
							defaultEditValue.ToString(),
							DialogResult.Yes,
							DialogResult.None,
							DialogResult.No,
							defaultButton);
						break;
					case MSGBOXBTNGROUP.BUTTONS_YESNOCANCEL:
						switch (btnDefault)
						{
							case MSGBOXBTN.BTN_YES:
								defaultButton = 1;
								break;
							case MSGBOXBTN.BTN_NO:
								defaultButton = 2;
								break;
							case MSGBOXBTN.BTN_CANCEL:
								defaultButton = 3;
								break;
						}							
						dialog.SetDialogData(strText,
							defaultEditValue.ToString(),
							DialogResult.Yes,
							DialogResult.No,
							DialogResult.Cancel,
							defaultButton);
						break;
				}

				// The form title is the device name, not strCaption.
				dialog.Text = _DTMModule.DtmDeviceName;
				bool bReadError = false;
				DialogResult dlgResult = DialogResult.None;
				// Unless cancelled, the form is shown again until the typed text converts to the runtime type of
				// defaultEditValue. For example, with a byte default, typing "300" overflows, so
				// the input is reset to the default text and the form reappears. Types not listed
				// leave resultEditValue at the default.
				while (!bReadError)
				{
					dlgResult = dialog.ShowDialog();
					// Assume success; only a failed conversion clears the flag so that the form is
					// shown again.
					bReadError = true;
					// Cancel, or closing the form, keeps the default value without converting.
					if (dlgResult == DialogResult.Cancel)
						break;
					dialog.ShowWarning(true);
					try
					{
						// Numeric text is parsed by Convert with the current culture's number
						// format; for a string default, the text is taken exactly as typed.
						if (defaultEditValue is byte)
							resultEditValue = Convert.ToByte(dialog.GetDialogData());
						else if (defaultEditValue is sbyte)
							resultEditValue = Convert.ToSByte(dialog.GetDialogData());
						else if (defaultEditValue is ushort)
							resultEditValue = Convert.ToUInt16(dialog.GetDialogData());
						else if (defaultEditValue is uint)
							resultEditValue = Convert.ToUInt32(dialog.GetDialogData());
						else if (defaultEditValue is ulong)
							resultEditValue = Convert.ToUInt64(dialog.GetDialogData());
						else if (defaultEditValue is short)
							resultEditValue = Convert.ToInt16(dialog.GetDialogData());
						else if (defaultEditValue is int)
							resultEditValue = Convert.ToInt32(dialog.GetDialogData());
						else if (defaultEditValue is long)
							resultEditValue = Convert.ToInt64(dialog.GetDialogData());
						else if (defaultEditValue is float)
							resultEditValue = Convert.ToSingle(dialog.GetDialogData());
						else if (defaultEditValue is double)
							resultEditValue = Convert.ToDouble(dialog.GetDialogData());
						else if (defaultEditValue is string)
							resultEditValue = dialog.GetDialogData();
					}
					catch (Exception ex)
					{
						// The failure is traced, and the input is reset to the default text before
						// the next round.
						_DTMModule.Tracer.Exception(TRACE_MODULE.TM_GUI, ex);
						dialog.SetInputData(defaultEditValue.ToString());
						bReadError = false;
					}
				}
				// The form is disposed only after the loop, so the same instance and its state are
				// reused across retries.
				dialog.Dispose();

				// The pressed button maps one to one onto MSGBOXBTN; None or any other result
				// falls through to return btnDefault.
				switch (dlgResult)
				{
					case DialogResult.Abort:
						result = MSGBOXBTN.BTN_ABORT;
						return result;
					case DialogResult.Cancel:
						result = MSGBOXBTN.BTN_CANCEL;
						return result;
					case DialogResult.Ignore:
						result = MSGBOXBTN.BTN_IGNORE;
						return result;
					case DialogResult.No:
						result = MSGBOXBTN.BTN_NO;
						return result;
					case DialogResult.OK:
						result = MSGBOXBTN.BTN_OK;
						return result;
					case DialogResult.Retry:
						result = MSGBOXBTN.BTN_RETRY;
						return result;
					case DialogResult.Yes:
						result = MSGBOXBTN.BTN_YES;
						return result;
				}
			}
			else
			{
				// Without a container dialog nothing is shown, and the defaults come back
				// unchanged.
				if (_FdtDialog != null)
				{
					// The request is built by string concatenation as an FDT user-message
					// document; unlisted enum values fall back to messageInformation, buttonsOk
					// and buttonAbort in turn.
					String dialogData = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
					dialogData += "<FDT xmlns=\"x-schema:FDTUserMessageSchema.xml\" xmlns:fdt=\"x-schema:FDTDataTypesSchema.xml\">";

					dialogData += "<FDTUserMessage messageType=\"";

					switch (msgBoxType)
					{
						case MSGBOXTYPE.MSGBOX_EXCLAMATION:
							dialogData += "messageExclamation";
							break;
						case MSGBOXTYPE.MSGBOX_INFORMATION:
							dialogData += "messageInformation";
							break;
						case MSGBOXTYPE.MSGBOX_QUESTION:
							dialogData += "messageQuestion";
							break;
						case MSGBOXTYPE.MSGBOX_STOP:
							dialogData += "messageStop";
							break;
						default:
							dialogData += "messageInformation";
							break;
					}
					dialogData += "\" ";

					dialogData += "messageButtons=\"";

					switch (msgBoxBtnGroup)
					{
						case MSGBOXBTNGROUP.BUTTONS_ABORTRETRYIGNORE:
							dialogData += "buttonsAbortRetryIgnore";
							break;
						case MSGBOXBTNGROUP.BUTTONS_OK:
							dialogData += "buttonsOk";
							break;
						case MSGBOXBTNGROUP.BUTTONS_OKCANCEL:
							dialogData += "buttonsOkCancel";
							break;
						case MSGBOXBTNGROUP.BUTTONS_RETRYCANCEL:
							dialogData += "buttonsRetryCancel";
							break;
						case MSGBOXBTNGROUP.BUTTONS_YESNO:
							dialogData += "buttonsYesNo";
							break;
						case MSGBOXBTNGROUP.BUTTONS_YESNOCANCEL:
							dialogData += "buttonsYesNoCancel";
							break;
						default:
							dialogData += "buttonsOk";
							break;
					}
					dialogData += "\" ";

					dialogData += "messageDefault=\"";

					switch (btnDefault)
					{
						case MSGBOXBTN.BTN_ABORT:
							dialogData += "buttonAbort";
							break;
						case MSGBOXBTN.BTN_RETRY:
							dialogData += "buttonRetry";
							break;
						case MSGBOXBTN.BTN_IGNORE:
							dialogData += "buttonIgnore";
							break;
						case MSGBOXBTN.BTN_OK:
							dialogData += "buttonOk";
							break;
						case MSGBOXBTN.BTN_CANCEL:
							dialogData += "buttonCancel";
							break;
						case MSGBOXBTN.BTN_YES:
							dialogData += "buttonYes";
							break;
						case MSGBOXBTN.BTN_NO:
							dialogData += "buttonNo";
							break;
						default:
							dialogData += "buttonAbort";
							break;
					}					
					dialogData += "\" ";

					// Caption and text are escaped because they sit inside double-quoted
					// attributes.
					dialogData += "title=\"" + BaseFunctions.EscapeForXMLAttributeValue(strCaption) + "\">";
					dialogData += "<TextLine fdt:string=\"" + BaseFunctions.EscapeForXMLAttributeValue(strText) + "\"/>";

					// Reached only when private dialogs are disabled; the default value is sent as
					// a text line inside a DtmVariable named strUser.
					if (defaultEditValue != null)
					{
						dialogData += "<fdt:DtmVariable name=\"strUser\">" +
						  "   <fdt:Value>" +
						  "     <fdt:Variant dataType=\"ascii\">" +
						  "        <fdt:StringData string=\"Value\"/>" +
						  "     </fdt:Variant>" +
						  "   </fdt:Value>" +
						  "   <TextLine fdt:string=\""+BaseFunctions.EscapeForXMLAttributeValue(defaultEditValue.ToString())+"\"/>" +
						  "</fdt:DtmVariable>";
					}
					dialogData += "</FDTUserMessage> </FDT>";

					CallContext logCtx = null;
					// Call tracing wraps the container call only at the external-API trace level;
					// otherwise logCtx stays null and OutCallPost is not called.
					if (Tracer != null && Tracer.CheckTraceLevel(TRACE_MODULE.TM_GLOBAL, TRACE_LEVEL.TL_OUT_EXTERNAL_API))
						logCtx = LogHelper.OutCallPre(Tracer, TRACE_MODULE.TM_GLOBAL, TRACE_LEVEL.TL_OUT_EXTERNAL_API, null, typeof(IFdtDialog), "UserDialog",_DTMModule.SystemTag, dialogData);
					// In this branch, only the pressed button is read from the answer;
					// resultEditValue stays at defaultEditValue.
					string strAnswer = _FdtDialog.UserDialog(_DTMModule.SystemTag, dialogData);
					if (Tracer != null && Tracer.CheckTraceLevel(TRACE_MODULE.TM_GLOBAL, TRACE_LEVEL.TL_OUT_EXTERNAL_API))
						LogHelper.OutCallPost(Tracer, TRACE_MODULE.TM_GLOBAL, TRACE_LEVEL.TL_OUT_EXTERNAL_API, logCtx, strAnswer);
                    try
                    {
                        // A reply that fails to parse is caught below, which leaves result at
                        // btnDefault.
                        XmlSeeker seeker = new XmlSeeker(strAnswer);
                        XmlNode resultAttribute = (XmlNode)seeker.SelectSingleNode("//x:FDT/x:FDTUserMessage/@resultStatus");
                        // Sometimes it appears that there's no resultStatus!
                        if (resultAttribute == null || (resultAttribute != null && resultAttribute.Value == "ok"))
                        {
                            // A resultStatus other than ok, or a missing resultMessage, keeps
                            // btnDefault; for example, status ok with buttonNo gives BTN_NO, and
                            // an unknown name gives BTN_ABORT.
                            resultAttribute = seeker.SelectSingleNode("//x:FDT/x:FDTUserMessage/@resultMessage");
                            if (resultAttribute != null)
                            {
                                switch (resultAttribute.Value)
                                {
                                    case "buttonOk":
                                        result = MSGBOXBTN.BTN_OK;
                                        break;
                                    case "buttonCancel":
                                        result = MSGBOXBTN.BTN_CANCEL;
                                        break;
                                    case "buttonAbort":
                                        result = MSGBOXBTN.BTN_ABORT;
                                        break;
                                    case "buttonRetry":
                                        result = MSGBOXBTN.BTN_RETRY;
                                        break;
                                    case "buttonIgnore":
                                        result = MSGBOXBTN.BTN_IGNORE;
                                        break;
                                    case "buttonYes":
                                        result = MSGBOXBTN.BTN_YES;
                                        break;
                                    case "buttonNo":
                                        result = MSGBOXBTN.BTN_NO;
                                        break;
                                    default:
                                        result = MSGBOXBTN.BTN_ABORT;
                                        break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The raw answer is logged with the exception so that the reply can be
                        // inspected.
                        Tracer.Exception(TRACE_MODULE.TM_GLOBAL, string.Format("An error occured while reading of xml-response: {0}",strAnswer),ex);
                    }
				}
			}
			// Here result is btnDefault unless the container reply named a button.
			return result;
		}
	}
}
