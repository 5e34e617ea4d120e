namespace VelveMex.GameManagement.Server
{
    public enum ModerationLevel
    {
        // The room does not matter if it is moderated (meaning that only those who are granted voice privileges can speak in it) or not.
        Moderated = 0,
        //  A non-moderated room can be moderated any point in time.
        Unmoderated,
        //  The room will become a non-moderated room automatically if the number of people in the room falls below a preset low limit, and will automatically return to a moderated state when the number of people in the room exceeds a predefined high limit.
        AutoUnmoderate,
        //  The room cannot be unmoderated under any circumstances and is permanently a moderated room.
        CannotBeUnmoderated,
        //  The room becomes moderated and all users are muted except those with voice permission. When someone asks for voice permission, his or her request is forwarded to the group administrator or room moderator, who will decide whether or not to grant him or her voice permission.
        RequireGlobalModeratorApproval,
        // The approval will be sent to groupChannelAdmin
        RequireAdminApproval,
    }
}
