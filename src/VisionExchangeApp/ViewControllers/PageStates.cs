/*
 * Two enums: the pages a controller can be showing, and the sign-in error states, where NoError is
 * fixed at zero so it is the default value.
 */
namespace VisionExchangeApp.ViewControllers
{
    public enum ControllerPageState
    {
        Annotation,
        Contacts,
        History,
        Input,
        Loading,
        Meeting,
        Notifications,
        Neutral,
        Participants,
        VCSetting,
        Snapshot,
        Whiteboard
    }

    public enum SignInErrorState
    {
        NoError = 0,
        NoInterNetAccess,
        InvalidIPAddress,
        InvalidPasscode,
        InvalidUserToken
    }
}
