/*
 * Writes each solved level of a FemEstimateResult as one CSV row matching Header's 23 columns,
 * skipping interpolated levels.
 */
namespace ChannelProfileConfig.Fem
{
    public static class FemReport
    {
        private const string Header = "method,model_version,manning_n_s_m-1_3,energy_slope_m_m,level_m,area_m2,wetted_perimeter_m,hydraulic_radius_m," +
            "mean_velocity_m_s,footprint_surface_velocity_m_s,k_mean_over_surface,effective_z0_m,diffusivity_scale,footprint_wet_width_m,nodes,elements," +
            "iterations,relative_residual,refinement_checked,k_relative_refinement_change,reynolds,base_mesh_x,base_mesh_y";

        public static void Write(string path, FemEstimateResult result)
        {
            // Invariant culture keeps the decimal point a period regardless of system settings.
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            var text = new System.Text.StringBuilder();
            text.Append(Header).Append("\r\n");
            foreach (HydraulicLevel level in result.Hydraulics)
            {
                if (level.Interpolated) continue;
                // Order must match Header column for column.
                object[] values =
                {
                    FemEstimateResult.MethodName, FemEstimateResult.ModelVersion, level.ManningN, result.Slope, level.Level, level.Area,
                    level.Perimeter, level.HydraulicRadius, level.MeanVelocity, level.SurfaceVelocity, level.KFactor, level.RoughnessLength,
                    level.ClosureScale, level.FootprintWidth, level.Nodes, level.Elements, level.Iterations, level.Residual,
                    result.RefinementChecked ? 1 : 0, level.RefinementChange, level.Reynolds, result.MeshX, result.MeshY
                };
                for (int i = 0; i < values.Length; i++)
                {
                    if (i > 0) text.Append(',');
                    object value = values[i];
                    if (value is double number)
                    {
                        // NaN leaves an empty field; G17 lets doubles read back without loss.
                        if (!double.IsNaN(number)) text.Append(number.ToString("G17", invariant));
                    }
                    else text.Append(value.ToString());
                }
                text.Append("\r\n");
            }
            // UTF-8 without a byte-order mark, CRLF line ends.
            System.IO.File.WriteAllText(path, text.ToString(),
                new System.Text.UTF8Encoding(false));
        }
    }
}
