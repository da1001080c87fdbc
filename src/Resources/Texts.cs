/*
 * Supplies the captions and tooltips of the Manning roughness dialog as static get-only
 * properties, each initialised once and then shared by every binding that reads it.
 */
namespace ChannelProfileConfig.Resources
{
    /// <summary>
    /// Texts of FX_ManningRoughnessWindow, read through x:Static, so the members are public.
    /// </summary>
    public static class Texts
    {
        public static string manning_title { get; } = "Manning roughness";
        /// <summary>
        /// This explainer describes the zone model the dialog edits: ranges along x carry their own
        /// n, and everything outside them falls back to the default n.
        /// </summary>
        public static string manning_explainer { get; } = "Drag across the profile, or type a range, to give a part of the channel its own roughness n. The rest of the channel uses the default n.";
        public static string manning_explainer_desc { get; } = "The FEM k-factor estimation uses these Manning roughness coefficients along the wetted perimeter.";
        public static string manning_from_desc { get; } = "Start of the range along x.";
        public static string manning_to_desc { get; } = "End of the range along x.";
        public static string manning_material_desc { get; } = "Material of the range; it sets the Manning n.";
        public static string manning_apply_button { get; } = "Apply";
        public static string keys_manning_apply_tip { get; } = "Give the range the selected roughness n.";
        /// <summary>
        /// The 0.008 to 0.15 range is only part of the text shown to the user; nothing in this
        /// class enforces it, so if the accepted range changes elsewhere, this text must change
        /// with it.
        /// </summary>
        public static string manning_default_desc { get; } = "Manning n of the channel outside the zones (0.008 to 0.15).";
        public static string manning_sensefield_label { get; } = "Sludge n:";
        public static string manning_sensefield_desc { get; } = "Manning n of the sludge surface.";
        public static string manning_cancel_button { get; } = "Cancel";
        public static string manning_cancel_desc { get; } = "Close without changing the roughness.";
        public static string manning_ok_button { get; } = "OK";
        public static string manning_ok_desc { get; } = "Keep the roughness and close.";
    }
}
