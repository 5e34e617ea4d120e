namespace VelveMex.GameManagement.Types
{
    /// <summary>
    /// Specify the status of a user. Note:
    /// Mapped to System.Web.PersonalState object
    /// </summary>
    public enum PlayerPersonalStatus
    {
        /// <summary>
        /// Equivalent to PersonalState.Online.
        /// </summary>
        Online,
        /// <summary>
        /// Equivalent to PersonalState.Offline.
        /// </summary>
        Offline,
        /// <summary>
        /// Equivalent to PersonalState.Away.
        /// </summary>
        Away,
        /// <summary>
        /// Equivalent to PersonalState.Busy.
        /// </summary>
        Busy,
        /// <summary>
        /// Equivalent to PersonalState.BeRightBack.
        /// </summary>
        BeRightBack,
        /// <summary>
        /// Equivalent to PersonalState.OnThePhone.
        /// </summary>
        OnThePhone,
        /// <summary>
        /// Equivalent to PersonalState.OutToLunch.
        /// </summary>
        OutToLunch,
        /// <summary>
        /// Equivalent to PersonalState.NoStatusSet.
        /// </summary>
        NotSet
    }
}
