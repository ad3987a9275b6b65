/*
 * Declares one query for whether the stop switch via help and news is active.
 */
namespace Lannetra.Common.Update2X.Util
{
    #region using


    using global::Lannetra.Common.Update2X.Properties;

    #endregion

    public interface IUpdate20OptionReader
    {
        bool IsStopSwitchViaHelpAndNewsActive();
    }
}
