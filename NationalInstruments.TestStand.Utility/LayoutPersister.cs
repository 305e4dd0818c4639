using System;
using System.Drawing;
using System.Windows.Forms;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Interop.UI;
using NationalInstruments.TestStand.Interop.UI.Ax;

namespace NationalInstruments.TestStand.Utility
{
    /// <summary>
    /// Provides methods for persisting the positioning of a group controls into a file.
    /// </summary>
    /// <remarks>
    /// The utility persists the layout into the application manager's configuration file under a configuration
    /// property name. Use distinct property names for different groups of controls to prevent one group from
    /// overwriting another's layout.
    /// </remarks>
    public static class LayoutPersister
    {
        /// <summary>
        /// Sizes and bounds use different default names because both write a whole array under the
        /// name, and the second save would replace the first.
        /// </summary>
        private const string defaultSizesPropertyName  = "_Layout.Sizes";
        private const string defaultBoundsPropertyName  = "_Layout.Bounds";

        private static PropertyObject NewRectangle(Engine engine)
        {
            // Used as an array element prototype, so every element created by SetNumElements
            // already has these fields. ZoomState 0 is FormWindowState.Normal.
            PropertyObject po = engine.NewPropertyObject(PropertyValueTypes.PropValType_Container, false, "", 0);
            po.SetValNumber("Top", (int)PropertyOptions.PropOption_InsertIfMissing, 0.0);
            po.SetValNumber("Left", (int)PropertyOptions.PropOption_InsertIfMissing, 0.0);
            po.SetValNumber("Height", (int)PropertyOptions.PropOption_InsertIfMissing, 0.0);
            po.SetValNumber("Width", (int)PropertyOptions.PropOption_InsertIfMissing, 0.0);
            po.SetValNumber("ZoomState", (int)PropertyOptions.PropOption_InsertIfMissing, 0.0);
            return po;
        }

        private static PropertyObject NewSize(Engine engine)
        {
            PropertyObject po = engine.NewPropertyObject(PropertyValueTypes.PropValType_Container, false, "", 0);
            po.SetValNumber("Height", (int)PropertyOptions.PropOption_InsertIfMissing, 0.0);
            po.SetValNumber("Width", (int)PropertyOptions.PropOption_InsertIfMissing, 0.0);
            return po;
        }

        /// <summary>
        /// Only insertion palettes store extra layout; for any other control nothing is added to
        /// the element.
        /// </summary>
        private static void SaveInternalControlLayout(PropertyObject element, Control c)
        {
            AxInsertionPalette palette = c as AxInsertionPalette;
            if (palette != null)
            {
                element.SetValString("InsertionPaletteLayout", (int)PropertyOptions.PropOption_InsertIfMissing, palette.PaletteLayout);
            }
        }

        private static void LoadInternalControlLayout(PropertyObject element, Control c)
        {
            AxInsertionPalette palette = c as AxInsertionPalette;
            // The Exists check lets elements saved without a palette layout load. An exception
            // from applying the stored layout is ignored, leaving the palette's current layout in
            // place.
            if (palette != null && element.Exists("InsertionPaletteLayout", (int)PropertyOptions.PropOption_NoOptions))
            {
                try
                {
                    palette.PaletteLayout = element.GetValString("InsertionPaletteLayout", (int)PropertyOptions.PropOption_NoOptions);
                }
                catch (Exception)
                {
                    //This isn't an error condition
                }
            }
        }

        /// <summary>
        /// Saves the Height and Width of the specified controls to the configuration file in the default configuration property name
        /// </summary>
        /// <param name="applicationMgr">application manager</param>
        /// <param name="controls">collection of controls</param>
        public static void SaveSizes(AxApplicationMgr applicationMgr, params Control[] controls)
        {
            SaveSizes(applicationMgr, defaultSizesPropertyName, controls);
        }

        /// <summary>
        /// Saves the Height and Width of the specified controls to the configuration file in the specified configuration property name
        /// </summary>
        /// <param name="applicationMgr">application manager</param>
        /// <param name="configurationPropertyName">configuration property name</param>
        /// <param name="controls">collection of controls</param>
        public static void SaveSizes(AxApplicationMgr applicationMgr, string configurationPropertyName, params Control[] controls)
        {
            Engine engine = applicationMgr.GetEngine();
            // The stored array has exactly one element per control, in argument order. Loading
            // pairs elements with controls by index, so both calls must pass the same controls in
            // the same order.
            PropertyObject sizesPO = engine.NewPropertyObject(PropertyValueTypes.PropValType_Container, true, "", 0);
            sizesPO.ArrayElementPrototype = NewSize(engine);
            sizesPO.SetNumElements(controls.Length, 0);
            int currentIndex = 0;
            foreach (Control ctrl in controls)
            {
                PropertyObject sizePO = sizesPO.GetPropertyObjectByOffset(currentIndex++, (int)PropertyOptions.PropOption_NoOptions);
                sizePO.SetValNumber("Height", (int)PropertyOptions.PropOption_NoOptions, ctrl.Bounds.Height);
                sizePO.SetValNumber("Width", (int)PropertyOptions.PropOption_NoOptions, ctrl.Bounds.Width);
                if (ctrl is SplitContainer)
                {
                    SplitContainer container = (SplitContainer)ctrl;
                    // These keys are inserted only for split containers, since the size prototype
                    // does not have them.
                    sizePO.SetValBoolean("Panel1Collapsed", (int)PropertyOptions.PropOption_InsertIfMissing, container.Panel1Collapsed);
                    sizePO.SetValBoolean("Panel2Collapsed", (int)PropertyOptions.PropOption_InsertIfMissing, container.Panel2Collapsed);
                    sizePO.SetValNumber("SplitterDistance", (int)PropertyOptions.PropOption_InsertIfMissing, container.SplitterDistance);
                }
                SaveInternalControlLayout(sizePO, ctrl);
            }

            // InsertIfMissing creates the property on the first save. The file is written at once,
            // so each call persists on its own.
            applicationMgr.ConfigFile.Data.SetPropertyObject(configurationPropertyName, (int)PropertyOptions.PropOption_InsertIfMissing, sizesPO);
            applicationMgr.ConfigFile.WriteFile(WriteFileFormat.WriteFileFormat_Ini);
        }

        /// <summary>
        /// Saves the Top, Left, Height, and Width of the specified controls to the configuration file in the default configuration property name
        /// </summary>
        /// <param name="applicationMgr">application manager</param>
        /// <param name="controls">collection of controls</param>
        public static void SaveBounds(AxApplicationMgr applicationMgr, params Control[] controls)
        {
            SaveBounds(applicationMgr, defaultBoundsPropertyName, controls);
        }

        /// <summary>
        /// Saves the Top, Left, Height, and Width of the specified controls to the configuration file in the specified configuration property name
        /// </summary>
        /// <param name="applicationMgr">application manager</param>
        /// <param name="configurationPropertyName">configuration property name</param>
        /// <param name="controls">collection of controls</param>
        public static void SaveBounds(AxApplicationMgr applicationMgr, string configurationPropertyName, params Control[] controls)
        {
            Engine engine = applicationMgr.GetEngine();
            PropertyObject boundsPO = engine.NewPropertyObject(PropertyValueTypes.PropValType_Container, true, "", 0);
            boundsPO.ArrayElementPrototype = NewRectangle(engine);
            boundsPO.SetNumElements(controls.Length, 0);
            int currentIndex = 0;
            foreach (Control ctrl in controls)
            {
                PropertyObject elementPO = boundsPO.GetPropertyObjectByOffset(currentIndex++, (int)PropertyOptions.PropOption_NoOptions);
                FormWindowState zoomState = FormWindowState.Normal;
                Form form = ctrl as Form; // A form that is not in the normal state persists its RestoreBounds.
                if(form != null)
                {
                    zoomState = form.WindowState;
                }
                Rectangle normalBounds; 
                if(zoomState == FormWindowState.Normal)
                {
                    normalBounds = ctrl.Bounds;
                }
                else
                {
                    // Reaching this branch implies form is not null, since zoomState changes from
                    // Normal only for a form. A maximized form stores its RestoreBounds with
                    // ZoomState 2.0.
                    normalBounds = form.RestoreBounds;
                }
                elementPO.SetValNumber("Top", (int)PropertyOptions.PropOption_NoOptions, normalBounds.Top);
                elementPO.SetValNumber("Left", (int)PropertyOptions.PropOption_NoOptions, normalBounds.Left);
                elementPO.SetValNumber("Height", (int)PropertyOptions.PropOption_NoOptions, normalBounds.Height);
                elementPO.SetValNumber("Width", (int)PropertyOptions.PropOption_NoOptions, normalBounds.Width);
                elementPO.SetValNumber("ZoomState", (int)PropertyOptions.PropOption_NoOptions, (double)zoomState);
                SaveInternalControlLayout(elementPO, ctrl);
            }

            applicationMgr.ConfigFile.Data.SetPropertyObject(configurationPropertyName, (int)PropertyOptions.PropOption_InsertIfMissing, boundsPO);
            applicationMgr.ConfigFile.WriteFile(WriteFileFormat.WriteFileFormat_Ini);
        }

        /// <summary>
        /// Loads the Height and Width of the specified controls from the configuration file in the default configuration property name
        /// </summary>
        /// <param name="applicationMgr">application manager</param>
        /// <param name="controls">collection of controls</param>
        public static void LoadSizes(AxApplicationMgr applicationMgr, params Control[] controls)
        {
            LoadSizes(applicationMgr, defaultSizesPropertyName, controls);
        }

        /// <summary>
        /// Loads the Height and Width of the specified controls from the configuration file in the specified configuration property name
        /// </summary>
        /// <remarks>
        /// Nothing is loaded unless the number of stored elements matches the number of controls.
        /// </remarks>
        /// <param name="applicationMgr">application manager</param>
        /// <param name="configurationPropertyName">configuration property name</param>
        /// <param name="controls">collection of controls</param>
        public static void LoadSizes(AxApplicationMgr applicationMgr, string configurationPropertyName, params Control[] controls)
        {
            PropertyObject rootPO = applicationMgr.ConfigFile.Data;
            if (rootPO.Exists(configurationPropertyName,(int)PropertyOptions.PropOption_NoOptions))
            {
                PropertyObject sizesPO = rootPO.GetPropertyObject(configurationPropertyName,(int)PropertyOptions.PropOption_NoOptions);
                // A change in the number of controls therefore ignores the stored layout until the
                // next save replaces it.
                if (sizesPO.GetNumElements() == controls.Length)
                {
                    int currentIndex = 0;
                    foreach (Control ctrl in controls)
                    {
                        PropertyObject sizePO = sizesPO.GetPropertyObjectByOffset(currentIndex++, (int)PropertyOptions.PropOption_NoOptions);
                        ctrl.Height = (int)sizePO.GetValNumber("Height", (int)PropertyOptions.PropOption_NoOptions);
                        ctrl.Width = (int)sizePO.GetValNumber("Width", (int)PropertyOptions.PropOption_NoOptions);

                        if (ctrl is SplitContainer)
                        {
                            SplitContainer container = (SplitContainer)ctrl;
                            // These keys exist only if the control at this index was a
                            // SplitContainer when the layout was saved.
                            container.Panel1Collapsed = sizePO.GetValBoolean("Panel1Collapsed", (int)PropertyOptions.PropOption_NoOptions);
                            container.Panel2Collapsed = sizePO.GetValBoolean("Panel2Collapsed", (int)PropertyOptions.PropOption_NoOptions);
                            // Set after Height and Width, because the valid range of
                            // SplitterDistance depends on the container's size.
                            container.SplitterDistance = (int)sizePO.GetValNumber("SplitterDistance", (int)PropertyOptions.PropOption_NoOptions);
                        }
                        LoadInternalControlLayout(sizePO, ctrl);
                    }
                }
            }
        }

        /// <summary>
        /// Loads the Top, Left, Height, and Width of the specified controls from the configuration file in the default configuration property name
        /// </summary>
        /// <param name="applicationMgr">application manager</param>
        /// <param name="controls">collection of controls</param>
        public static void LoadBounds(AxApplicationMgr applicationMgr, params Control[] controls)
        {
            LoadBounds(applicationMgr, defaultBoundsPropertyName, controls);
        }

        /// <summary>
        /// Loads the Top, Left, Height, and Width of the specified controls from the configuration file in the specified configuration property name
        /// </summary>
        /// <remarks>
        /// Nothing is loaded unless the number of stored elements matches the number of controls.
        /// </remarks>
        /// <param name="applicationMgr">application manager</param>
        /// <param name="configurationPropertyName">configuration property name</param>
        /// <param name="controls">collection of controls</param>
        public static void LoadBounds(AxApplicationMgr applicationMgr, string configurationPropertyName, params Control[] controls)
        {
            PropertyObject rootPO = applicationMgr.ConfigFile.Data;
            if (rootPO.Exists(configurationPropertyName,(int)PropertyOptions.PropOption_NoOptions))
            {
                PropertyObject boundsPO = rootPO.GetPropertyObject(configurationPropertyName,(int)PropertyOptions.PropOption_NoOptions);
                if (boundsPO.GetNumElements() == controls.Length)
                {
                    int currentIndex = 0;
                    foreach (Control ctrl in controls)
                    {
                        PropertyObject elementPO = boundsPO.GetPropertyObjectByOffset(currentIndex++, (int)PropertyOptions.PropOption_NoOptions);
                        ctrl.Top = (int)elementPO.GetValNumber("Top", (int)PropertyOptions.PropOption_NoOptions);
                        ctrl.Left = (int)elementPO.GetValNumber("Left", (int)PropertyOptions.PropOption_NoOptions);
                        ctrl.Height = (int)elementPO.GetValNumber("Height", (int)PropertyOptions.PropOption_NoOptions);
                        ctrl.Width = (int)elementPO.GetValNumber("Width", (int)PropertyOptions.PropOption_NoOptions);
                        // The palette layout is applied after the bounds are set.
                        LoadInternalControlLayout(elementPO, ctrl);
                        Form form = ctrl as Form;
                        if (form != null)
                        {
                            // Only forms can restore their maximized/minimized states
                            if (elementPO.Exists("ZoomState", (int)PropertyOptions.PropOption_NoOptions))
                            {
                                // The stored double is truncated to the enum value; 2.0 becomes
                                // Maximized. The Exists check lets elements saved without
                                // ZoomState load.
                                FormWindowState newState = (FormWindowState)(int)elementPO.GetValNumber("ZoomState", (int)PropertyOptions.PropOption_NoOptions);
                                FormWindowState currentState = form.WindowState;
                                // If the form has been given a non-default zoom state from within a LoadForm event
                                // handler or similar, let that take precedence
                                if (currentState != FormWindowState.Normal)
                                {
                                    newState = currentState;
                                }
                                else if (newState == FormWindowState.Minimized)
                                {
                                    // A saved minimized state is never restored, so the form opens
                                    // in its normal state instead.
                                    newState = FormWindowState.Normal;
                                }

                                /* Only set the state if the user configured the window to be maximized.
                                 * Even if the new state is FormWindowState.Normal, do not set the state
                                 * property to FormWindowState.Normal if it is already in that state.
                                 * Doing so will mess up the RestoreBounds property and make it forget
                                 * about the maximized form's normal bounds, so subsequent saves will
                                 * persist the form's bounds as its maximized screen size instead of
                                 * the original bounds, hence trapping the form in larger and larger
                                 * bounds every time the app is run and closed.
                                 */
                                if (newState != FormWindowState.Normal) 
                                {
                                    // Preserve the visibility of the form but give it a new window state
                                    bool visible = form.Visible;
                                    form.WindowState = newState;
                                    form.Visible = visible;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
