namespace LormeLix.View
{
    /// <summary>
    /// Asks this device's user whether the named client may take control. The same window as
    /// ApproveCastDialog, with the control texts and no details.
    /// </summary>
    public class ApproveControlDialog : ApproveCastDialog
    {
        public ApproveControlDialog(string name)
            : base(Properties.Resources.Dialog_Approve_Control_Title, Properties.Resources.Dialog_Approve_Control_Description, name, null)
        {
        }
    }
}
