using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.TestStand.Utility
{
    /// <summary>Implemented by controls that localize their own content when a Localizer reaches them.</summary>
    public interface ITestStandLocalizable
    {
        /// <summary>
        /// Called when a Localizer reaches this control; engine and category come from that
        /// Localizer.
        /// </summary>
        void Localize(Engine engine, string category);
    }
}
