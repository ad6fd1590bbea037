/*
 * Runs an end-to-end check of the AnexosHWindow screen against a fresh temporary database,
 * printing each step to the console and writing PNG screenshots. Main seeds the database, starts
 * the WPF application on its STA thread and opens the window. A background task waits for that
 * window, then drives six numbered checks, mostly through reflection on the window's private
 * fields and handlers. Every UI touch is marshalled with Dispatcher.Invoke. The task ends the
 * application with exit code 0 if all checks pass or 1 on the first failure, and Main returns that
 * code after deleting the database.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FENTAZO_Desktop;
using FENTAZO_Desktop.Fiscal;

/// <summary>
/// Static entry class: two reflection helpers and a snapshot helper serve the validation sequence
/// in Main.
/// </summary>
public static class Program
{
    /// <summary>
    /// Callable from any thread: the whole render runs inside a synchronous Dispatcher.Invoke on
    /// the window's thread, so the caller blocks until the PNG is on disk.
    /// </summary>
    private static void SaveSnapshot(Window win, string outPath)
    {
        win.Dispatcher.Invoke(new Action(() => {
            // Forces any pending measure and arrange first, so the bitmap shows the tab switches
            // and row changes made by earlier Invoke calls.
            win.UpdateLayout();
            // The bitmap is never smaller than 1100 by 750. A 1150-wide window gives 1150, while a
            // 900-wide one gives 1100, leaving the extra area unrendered.
            int width = (int)Math.Max(win.ActualWidth, 1100);
            int height = (int)Math.Max(win.ActualHeight, 750);
            // At 96 DPI one device-independent unit maps to one pixel, so the bitmap size equals
            // the window size in WPF units.
            RenderTargetBitmap bmp = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(win);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            // Creates the target directory if needed, so the helper also works for paths outside
            // the screenshot folder Main prepares.
            string dir = Path.GetDirectoryName(outPath);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // FileMode.Create overwrites an existing file, so each run replaces the previous
            // capture with the same name.
            using (FileStream stream = new FileStream(outPath, FileMode.Create, FileAccess.Write))
            {
                encoder.Save(stream);
            }
        }));
    }

    /// <summary>
    /// Reads an instance field by name, including non-public ones, so the checks can reach controls
    /// and collections the window does not expose. A missing name throws with the field name,
    /// rather than surfacing later as a null cast.
    /// </summary>
    private static object GetField(object target, string name)
    {
        // Only fields of the runtime type and its public inherited fields are searched. Private
        // fields of base classes would not be found.
        FieldInfo fi = target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        if (fi == null) throw new InvalidOperationException("Field not found: " + name);
        return fi.GetValue(target);
    }

    /// <summary>
    /// Calls a non-public or public instance method by name and discards any return value.
    /// Exceptions raised inside the target arrive wrapped in TargetInvocationException, which the
    /// catch in Main prints in full with ex.ToString().
    /// </summary>
    private static void InvokeMethod(object target, string name, params object[] args)
    {
        // Lookup is by name alone, so the target method must not be overloaded or GetMethod cannot
        // pick one.
        MethodInfo mi = target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        if (mi == null) throw new InvalidOperationException("Method not found: " + name);
        mi.Invoke(target, args);
    }

    /// <summary>
    /// WPF windows and the Application must live on a single-threaded apartment thread. Without
    /// this attribute, constructing App or the window fails.
    /// </summary>
    [STAThread]
    public static int Main()
    {
        Console.WriteLine("=== INICIANDO VALIDACIÓN HUMANA ANEXOS H-1 Y H-2 ===");

        // Screenshots go to a fixed folder under this repository root, created up front so later
        // captures can write into it.
        string repoRoot = @"c:\Users\Admin\OneDrive\En Desarrollo\FentaZo Desktop";
        string screensDir = Path.Combine(repoRoot, "Assets", "screen", "anexos_h");
        if (!Directory.Exists(screensDir)) Directory.CreateDirectory(screensDir);

        // A Guid in "N" format gives 32 hex digits without hyphens, so concurrent runs never share
        // a database file. The outer finally deletes it.
        string db = Path.Combine(Path.GetTempPath(), "val_h_" + Guid.NewGuid().ToString("N") + ".db");
        try
        {
            // The schema is built before any setting is saved, then the two company settings give
            // the fresh database a fixed company identity for the run.
            DatabaseManager dbManager = new DatabaseManager(db);
            dbManager.InitializeDatabase();
            DatabaseInitializer.CreateAllRequiredTables(dbManager);
            dbManager.SaveCompanySetting("Company_RNC", "101000001");
            dbManager.SaveCompanySetting("Company_Name", "EMPRESA VALIDACION SRL");

            // Created before the window exists and disposed only after app.Run returns, so it
            // covers the whole UI session. Its Captured collection is printed near the end of the
            // checks.
            MsgBoxInterceptor interceptor = new MsgBoxInterceptor();
            // Overwritten by the value app.Run returns. If app.Run throws, the exception
            // propagates instead and this value is never returned.
            int exitCode = 0;
            try
            {
                // The application object and its markup are loaded before the window is
                // constructed, so application-level resources exist when the window builds.
                var app = new App();
                app.InitializeComponent();
                // Stays null until the main thread assigns it below. The background task polls
                // this shared local to know when it may start.
                AnexosHWindow win = null;

                // Started before the window is created or shown, because app.Run blocks the main
                // thread. UI work in the task goes through the window's dispatcher, while parser
                // and service checks run directly on the worker thread.
                Task.Run(() => {
                    try
                    {
                        while (Volatile.Read(ref win) == null) Thread.Sleep(50);
                        // Volatile.Read makes the main thread's assignment visible to the polling
                        // loop. The window is assigned before app.Run shows it, so a non-null
                        // value alone does not mean it has rendered, hence the extra pause.
                        Thread.Sleep(800); // Esperar que AnexosHWindow se abra y renderice

                        // ─── PUNTO 1: CONTACTO ALTURA Y LEGIBILIDAD ───
                        Console.WriteLine("\n--- VERIFICANDO PUNTO 1: ALTURA Y LEGIBILIDAD PESTAÑA A ---");
                        win.Dispatcher.Invoke(() => {
                            // Index 0 selects the first tab.
                            TabControl tabs = (TabControl)GetField(win, "tabs");
                            tabs.SelectedIndex = 0; // Pestaña A

                            TextBox txtPhone1 = (TextBox)GetField(win, "txtPhone1");
                            TextBox txtPhone2 = (TextBox)GetField(win, "txtPhone2");
                            TextBox txtEmail = (TextBox)GetField(win, "txtEmail");
                            TextBox txtStreet = (TextBox)GetField(win, "txtStreet");
                            TextBox txtStreetNumber = (TextBox)GetField(win, "txtStreetNumber");
                            TextBox txtBuilding = (TextBox)GetField(win, "txtBuilding");
                            TextBox txtSector = (TextBox)GetField(win, "txtSector");
                            TextBox txtMunicipality = (TextBox)GetField(win, "txtMunicipality");
                            TextBox txtProvince = (TextBox)GetField(win, "txtProvince");
                            TextBox txtReference = (TextBox)GetField(win, "txtReference");

                            // ActualHeight reflects the last layout pass and is 0 for a control
                            // that was never laid out. So this check also fails if tab A did not
                            // render.
                            Console.WriteLine($"txtPhone1.ActualHeight = {txtPhone1.ActualHeight:F2} (MinHeight: {txtPhone1.MinHeight})");
                            Console.WriteLine($"txtEmail.ActualHeight = {txtEmail.ActualHeight:F2} (MinHeight: {txtEmail.MinHeight})");
                            Console.WriteLine($"txtBuilding.ActualHeight = {txtBuilding.ActualHeight:F2} (MinHeight: {txtBuilding.MinHeight})");

                            // Any one of the three sampled fields below 34 fails the check. For
                            // example, a height of 33.9 throws, and 34.0 passes.
                            if (txtPhone1.ActualHeight < 34 || txtEmail.ActualHeight < 34 || txtBuilding.ActualHeight < 34)
                            {
                                throw new Exception("FALLO: La altura de los campos en pestaña A es inferior a 34px.");
                            }

                            // Long realistic values are filled in so the screenshot that follows
                            // shows whether text fits and stays legible at that height.
                            txtPhone1.Text = "809-555-0101";
                            txtPhone2.Text = "809-555-0102";
                            txtEmail.Text = "contacto.fiscal@empresa-validacion.example";
                            txtStreet.Text = "Av. Winston Churchill";
                            txtStreetNumber.Text = "1099";
                            txtBuilding.Text = "Torre Acrópolis Center, Nivel 14, Suite 1402";
                            txtSector.Text = "Piantini";
                            txtMunicipality.Text = "Santo Domingo de Guzmán";
                            txtProvince.Text = "Distrito Nacional";
                            txtReference.Text = "Frente a BlueMall, esq. Rafael Augusto Sánchez";
                        });

                        string ssA = Path.Combine(screensDir, "01_contacto_tab_a.png");
                        // Called outside the Invoke block because SaveSnapshot marshals to the UI
                        // thread itself. Calling it inside would still work, since Invoke on the
                        // owning thread runs inline.
                        SaveSnapshot(win, ssA);
                        Console.WriteLine("CAPTURA GENERADA: " + ssA);
                        Console.WriteLine("PUNTO 1: OK - Altura y legibilidad de pestaña A verificada.");


                        // ─── PUNTO 2: VALIDACIÓN DE CELDAS CON TEXTO INVÁLIDO ───
                        Console.WriteLine("\n--- VERIFICANDO PUNTO 2: VALIDACIÓN DE CELDAS CON TEXTO INVÁLIDO ---");
                        // Calls the converter directly, with no UI. It must reject non-numeric
                        // text, a doubled percent sign, negative values and values over 100. It
                        // must accept one- or two-decimal values with a single percent sign.
                        decimal d = 0;
                        if (HParticipationConverter.TryParse("abc", out d)) throw new Exception("Fallo: 'abc' no debió parsearse.");
                        if (HParticipationConverter.TryParse("20%%", out d)) throw new Exception("Fallo: '20%%' no debió parsearse.");
                        if (HParticipationConverter.TryParse("-10%", out d)) throw new Exception("Fallo: '-10%' no debió parsearse.");
                        if (HParticipationConverter.TryParse("150%", out d)) throw new Exception("Fallo: '150%' no debió parsearse.");
                        if (!HParticipationConverter.TryParse("35.5%", out d) || d != 35.5m) throw new Exception("Fallo: '35.5%' debió parsearse a 35.5.");
                        // Decimal equality ignores scale, so the parsed 100.00 compares equal to
                        // 100.0m.
                        if (!HParticipationConverter.TryParse("100.00%", out d) || d != 100.0m) throw new Exception("Fallo: '100.00%' debió parsearse a 100.0.");

                        Console.WriteLine("HParticipationConverter.TryParse: Validación exhaustiva OK ('abc', '20%%', '-10%', '150%' rechazados; '35.5%', '100%' aceptados).");

                        // Probar directamente el event handler Fila_CellEditEnding de la ventana
                        win.Dispatcher.Invoke(() => {
                            // The column is found by exact header text, so renaming the header
                            // changes which column the synthetic event carries.
                            DataGrid dgB = (DataGrid)GetField(win, "dgB");
                            DataGridColumn col = dgB.Columns.FirstOrDefault(c => Convert.ToString(c.Header) == "Participación %");

                            // The row is a detached DataGridRow and the editing element is a
                            // standalone TextBox holding the typed text. The handler is judged
                            // only by whether it sets Cancel on the event args.
                            DataGridRow fakeRow = new DataGridRow();
                            DataGridCellEditEndingEventArgs ev = new DataGridCellEditEndingEventArgs(col, fakeRow, new TextBox { Text = "abc" }, DataGridEditAction.Commit);

                            // The grid is passed as sender, matching how the handler would be
                            // raised by dgB itself.
                            InvokeMethod(win, "Fila_CellEditEnding", dgB, ev);
                            if (!ev.Cancel)
                                throw new Exception("Fallo: Fila_CellEditEnding debió cancelar la edición con 'abc'.");

                            Console.WriteLine("Fila_CellEditEnding: Edición con 'abc' rechazada y cancelada con éxito.");

                            // Uses new event args, because Cancel was already set to true on the
                            // first instance and would make this check meaningless.
                            DataGridCellEditEndingEventArgs ev2 = new DataGridCellEditEndingEventArgs(col, fakeRow, new TextBox { Text = "35.5%" }, DataGridEditAction.Commit);
                            InvokeMethod(win, "Fila_CellEditEnding", dgB, ev2);
                            if (ev2.Cancel)
                                throw new Exception("Fallo: Fila_CellEditEnding no debió cancelar la edición con '35.5%'.");
                            Console.WriteLine("Fila_CellEditEnding: Edición con '35.5%' aceptada exitosamente.");
                        });
                        Console.WriteLine("PUNTO 2: OK - Validación de celdas con texto inválido verificada.");


                        // ─── PUNTO 3: SUMA DE 100.00% ───
                        Console.WriteLine("\n--- VERIFICANDO PUNTO 3: SUMA DE PARTICIPACIÓN EN TIEMPO REAL ---");
                        win.Dispatcher.Invoke(() => {
                            TabControl tabs = (TabControl)GetField(win, "tabs");
                            tabs.SelectedIndex = 1; // Pestaña B

                            // Replaces the bound shareholder list in place. With 60.00 and 40.00
                            // the expected total is 100.00. Sums are recomputed before limits, the
                            // same order used after every list change below.
                            var listB = (ObservableCollection<HAnnexEntry>)GetField(win, "_accionistas");
                            listB.Clear();
                            listB.Add(new HAnnexEntry { Section = "B", DocumentType = "CED", DocumentId = "00100000001", Name = "JUAN ALBERTO PEREZ GOMEZ", Nationality = "DO", Participation = 60.00m });
                            listB.Add(new HAnnexEntry { Section = "B", DocumentType = "CED", DocumentId = "00100000002", Name = "MARIA ELENA RODRIGUEZ SANTOS", Nationality = "DO", Participation = 40.00m });
                            InvokeMethod(win, "ActualizarSumas");
                            InvokeMethod(win, "ActualizarLimites");

                            TextBlock txtSumaB = (TextBlock)GetField(win, "txtSumaB");
                            Console.WriteLine("Grilla B - txtSumaB.Text = " + txtSumaB.Text);
                            // The total is expected with two decimals and a space before the
                            // percent sign, so 60.00 plus 40.00 must display as "100.00 %".
                            if (!txtSumaB.Text.Contains("100.00 %")) {
                                throw new Exception("Fallo: txtSumaB no refleja 100.00 %.");
                            }
                        });

                        // Captured after the list change so tab B shows the two rows and the
                        // 100.00 total.
                        string ssB = Path.Combine(screensDir, "02_accionistas_tab_b.png");
                        SaveSnapshot(win, ssB);
                        Console.WriteLine("CAPTURA GENERADA: " + ssB);

                        win.Dispatcher.Invoke(() => {
                            TabControl tabs = (TabControl)GetField(win, "tabs");
                            tabs.SelectedIndex = 2; // Pestaña C

                            // Section C reuses the same two document ids and percentages as B, and
                            // adds address and phone. The later beneficiary count relies on these
                            // two people.
                            var listC = (ObservableCollection<HAnnexEntry>)GetField(win, "_control");
                            listC.Clear();
                            listC.Add(new HAnnexEntry { Section = "C", DocumentType = "CED", DocumentId = "00100000001", Name = "JUAN ALBERTO PEREZ GOMEZ", Nationality = "DO", Address = "Santo Domingo", Phone = "8095550101", Participation = 60.00m });
                            listC.Add(new HAnnexEntry { Section = "C", DocumentType = "CED", DocumentId = "00100000002", Name = "MARIA ELENA RODRIGUEZ SANTOS", Nationality = "DO", Address = "Santo Domingo", Phone = "8095550102", Participation = 40.00m });
                            InvokeMethod(win, "ActualizarSumas");
                            InvokeMethod(win, "ActualizarLimites");

                            TextBlock txtSumaC = (TextBlock)GetField(win, "txtSumaC");
                            Console.WriteLine("Grilla C - txtSumaC.Text = " + txtSumaC.Text);
                            if (!txtSumaC.Text.Contains("100.00 %")) {
                                throw new Exception("Fallo: txtSumaC no refleja 100.00 %.");
                            }
                        });

                        // Captures tab C after its total was confirmed.
                        string ssC = Path.Combine(screensDir, "03_beneficiarios_tab_c.png");
                        SaveSnapshot(win, ssC);
                        Console.WriteLine("CAPTURA GENERADA: " + ssC);
                        Console.WriteLine("PUNTO 3: OK - Sumas en tiempo real 100.00% verificadas en Grillas B y C.");


                        // ─── PUNTO 4: LÍMITES DE FILAS (15, 30, 15, 5, 10) ───
                        Console.WriteLine("\n--- VERIFICANDO PUNTO 4: LÍMITES DE LAS 5 GRILLAS Y AGREGAR/ELIMINAR ---");
                        // For each of grids B to F, rows are added straight to the bound
                        // collection up to the expected limit (15, 30, 15, 5, 10). The matching
                        // Add button must then be disabled.
                        win.Dispatcher.Invoke(() => {
                            Button btnAgregarB = (Button)GetField(win, "btnAgregarB");
                            Button btnAgregarC = (Button)GetField(win, "btnAgregarC");
                            Button btnAgregarD = (Button)GetField(win, "btnAgregarD");
                            Button btnAgregarE = (Button)GetField(win, "btnAgregarE");
                            Button btnAgregarF = (Button)GetField(win, "btnAgregarF");

                            var listB = (ObservableCollection<HAnnexEntry>)GetField(win, "_accionistas");
                            var listC = (ObservableCollection<HAnnexEntry>)GetField(win, "_control");
                            var listD = (ObservableCollection<HAnnexEntry>)GetField(win, "_efectivo");
                            var listE = (ObservableCollection<HAnnexEntry>)GetField(win, "_actividades");
                            var listF = (ObservableCollection<HAnnexEntry>)GetField(win, "_sucursales");

                            // Grid B hasta 15
                            while (listB.Count < 15) listB.Add(new HAnnexEntry { Section = "B", DocumentType = "CED", Participation = 0 });
                            // Rows were added without the Add button, so the limits are
                            // recalculated explicitly before the button state is read.
                            InvokeMethod(win, "ActualizarLimites");
                            Console.WriteLine("Grilla B con 15 filas -> btnAgregarB.IsEnabled = " + btnAgregarB.IsEnabled);
                            if (btnAgregarB.IsEnabled) throw new Exception("Fallo: btnAgregarB debió estar deshabilitado con 15 filas.");

                            // Remover 1 y comprobar que vuelve a estar habilitado
                            DataGrid dgB = (DataGrid)GetField(win, "dgB");
                            // Selecting the last row tells Eliminar_Click which row to remove. No
                            // recalculation is called afterwards, so the 14-row count and the
                            // re-enabled button must both come from the handler itself.
                            dgB.SelectedItem = listB.Last();
                            Button btnEliminarB = (Button)GetField(win, "btnEliminarB");
                            InvokeMethod(win, "Eliminar_Click", btnEliminarB, new RoutedEventArgs());
                            Console.WriteLine("Grilla B tras eliminar 1 fila -> count = " + listB.Count + ", btnAgregarB.IsEnabled = " + btnAgregarB.IsEnabled);
                            if (listB.Count != 14 || !btnAgregarB.IsEnabled) throw new Exception("Fallo: Eliminar no redujo a 14 ni rehabilitó btnAgregarB.");

                            // Limpiar para las siguientes grillas
                            while (listB.Count > 2) listB.RemoveAt(listB.Count - 1);
                            // The trim loop above removes rows from the end back to the first two,
                            // the 60/40 rows from point 3, so the B total returns to 100.00 before
                            // approval.
                            InvokeMethod(win, "ActualizarSumas");
                            InvokeMethod(win, "ActualizarLimites");

                            // Grid C hasta 30
                            while (listC.Count < 30) listC.Add(new HAnnexEntry { Section = "C", DocumentType = "CED", Participation = 0 });
                            // C must refuse a 31st row. Afterwards it is trimmed back to its two
                            // 60/40 rows, which the approval and beneficiary count below depend
                            // on.
                            InvokeMethod(win, "ActualizarLimites");
                            Console.WriteLine("Grilla C con 30 filas -> btnAgregarC.IsEnabled = " + btnAgregarC.IsEnabled);
                            if (btnAgregarC.IsEnabled) throw new Exception("Fallo: btnAgregarC debió estar deshabilitado con 30 filas.");

                            // Limpiar
                            while (listC.Count > 2) listC.RemoveAt(listC.Count - 1);
                            InvokeMethod(win, "ActualizarSumas");
                            InvokeMethod(win, "ActualizarLimites");

                            // Grid D hasta 15
                            while (listD.Count < 15) listD.Add(new HAnnexEntry { Section = "D", DocumentType = "CED" });
                            // D, E and F are emptied right after their checks, so only B and C
                            // keep data for the approval in point 5.
                            InvokeMethod(win, "ActualizarLimites");
                            Console.WriteLine("Grilla D con 15 filas -> btnAgregarD.IsEnabled = " + btnAgregarD.IsEnabled);
                            if (btnAgregarD.IsEnabled) throw new Exception("Fallo: btnAgregarD debió estar deshabilitado con 15 filas.");

                            // Limpiar
                            listD.Clear();

                            // Grid E hasta 5
                            while (listE.Count < 5) listE.Add(new HAnnexEntry { Section = "E" });
                            InvokeMethod(win, "ActualizarLimites");
                            Console.WriteLine("Grilla E con 5 filas -> btnAgregarE.IsEnabled = " + btnAgregarE.IsEnabled);
                            if (btnAgregarE.IsEnabled) throw new Exception("Fallo: btnAgregarE debió estar deshabilitado con 5 filas.");

                            // Limpiar
                            listE.Clear();

                            // Grid F hasta 10
                            while (listF.Count < 10) listF.Add(new HAnnexEntry { Section = "F" });
                            InvokeMethod(win, "ActualizarLimites");
                            Console.WriteLine("Grilla F con 10 filas -> btnAgregarF.IsEnabled = " + btnAgregarF.IsEnabled);
                            if (btnAgregarF.IsEnabled) throw new Exception("Fallo: btnAgregarF debió estar deshabilitado con 10 filas.");

                            // Limpiar
                            listF.Clear();
                            // One final recalculation after clearing F, so every Add button
                            // matches the emptied D, E and F lists.
                            InvokeMethod(win, "ActualizarLimites");
                        });
                        Console.WriteLine("PUNTO 4: OK - Límites de grillas B(15), C(30), D(15), E(5), F(10) y Agregar/Eliminar verificados.");


                        // ─── PUNTO 5: APROBACIÓN Y VISUALIZACIÓN (dgCorridas) ───
                        Console.WriteLine("\n--- VERIFICANDO PUNTO 5: FLUJO DE APROBACIÓN Y VISUALIZACIÓN ---");
                        // Index 6 selects the seventh tab. The review checkbox is ticked before
                        // approving, and the approval must then leave a run in _ultimaCorrida.
                        win.Dispatcher.Invoke(() => {
                            TabControl tabs = (TabControl)GetField(win, "tabs");
                            tabs.SelectedIndex = 6; // Pestaña G

                            CheckBox chkRevisado = (CheckBox)GetField(win, "chkRevisado");
                            chkRevisado.IsChecked = true;

                            Button btnAprobar = (Button)GetField(win, "btnAprobar");
                            InvokeMethod(win, "Aprobar_Click", btnAprobar, new RoutedEventArgs());

                            var corrida = (A1RunInfo)GetField(win, "_ultimaCorrida");
                            if (corrida == null) throw new Exception("Fallo: _ultimaCorrida es null tras aprobar.");
                            if (corrida.Status != "Aprobado") throw new Exception("Fallo: El estado de la corrida no es Aprobado (" + corrida.Status + ").");
                            if (corrida.Revision < 1) throw new Exception("Fallo: La revisión no es >= 1 (" + corrida.Revision + ").");
                            // A SHA-256 digest is 32 bytes, which is 64 characters in hex, so any
                            // other length or an empty value fails.
                            if (string.IsNullOrEmpty(corrida.PayloadHash) || corrida.PayloadHash.Length != 64) throw new Exception("Fallo: El hash SHA-256 no es válido (" + corrida.PayloadHash + ").");

                            Console.WriteLine($"Corrida Aprobada: Id={corrida.Id}, Revisión={corrida.Revision}, Estado={corrida.Status}, Hash={corrida.PayloadHash}");

                            // Comprobar DataGrid dgCorridas.ItemsSource
                            DataGrid dgCorridas = (DataGrid)GetField(win, "dgCorridas");
                            // ItemsSource is a plain IEnumerable without a count, so the rows are
                            // counted by enumerating it.
                            var items = dgCorridas.ItemsSource;
                            int count = 0;
                            if (items != null) {
                                foreach (var it in items) count++;
                            }
                            Console.WriteLine("dgCorridas.ItemsSource cantidad de corridas visibles: " + count);
                            if (count < 1) throw new Exception("Fallo: dgCorridas no muestra la corrida aprobada.");
                        });

                        // Captures the approval tab with the run history filled in.
                        string ssAprobacion = Path.Combine(screensDir, "04_validacion_y_aprobacion.png");
                        SaveSnapshot(win, ssAprobacion);
                        Console.WriteLine("CAPTURA GENERADA: " + ssAprobacion);

                        // Integración con borrador IR-2
                        Console.WriteLine("Verificando integración de Anexos H aprobados en el borrador IR-2...");
                            // Runs on the worker thread, not through the dispatcher, against the
                            // same database the window writes to. The store variable is also
                            // captured by the point 6 lambda, which reloads the run through it.
                            var store = HAnnexService.OpenStore(dbManager);
                            A1RunInfo info = null;
                            // The year must match the 2026 passed to the AnexosHWindow
                            // constructor, or the approved run just made would not be found. The
                            // out argument receives the run's metadata, including Revision.
                            HAnnexPayload approved = HAnnexService.LoadApproved(store, 2026, out info);
                            if (approved == null || info == null)
                                throw new Exception("Fallo: No se pudo recargar la corrida aprobada desde el store.");
                            
                            // The approved data holds the same two document ids in B and C, so
                            // exactly 2 distinct beneficiaries are expected.
                            var distinct = HAnnexService.BeneficiaryCount(approved);
                            Console.WriteLine("Beneficiarios distintos aprobados: " + distinct.ToString());
                            if (distinct != 2) throw new Exception("Fallo: Se esperaban 2 beneficiarios distintos.");

                            // Every transaction, mapping and adjustment list is empty, so the
                            // result for H0 depends on the passed beneficiary count and the
                            // approved revision number.
                            var declaration = IR2CalculationService.Calculate(2026, new List<FiscalTransaction>(), new List<FiscalAccountMap>(), new List<FiscalAdjustment>(), 
                                distinct, null, false, null, false, null, null, info.Revision);
                            
                            var h0 = declaration.Find("H0");
                            if (h0 == null) throw new Exception("Fallo: Casilla H0 no encontrada en el cálculo IR-2.");

                            Console.WriteLine($"Casilla H0: LineStatus={h0.LineStatus}, Formula='{h0.Formula}', Count={h0.Count}");
                            // The formula must name the approved revision. For revision 1, it has
                            // to contain "revisión 1".
                            if (h0.LineStatus != "OK" || !h0.Formula.Contains("revisión " + info.Revision)) {
                                throw new Exception("Fallo: Casilla H0 no contiene el estado OK o la revisión aprobada.");
                            }
                            Console.WriteLine("PUNTO 5: OK - Flujo de aprobación, hash SHA-256 e integración con IR-2 (H0) verificados.");


                        // ─── PUNTO 6: VERIFICACIÓN DE 0 DIFERENCIAS ───
                        Console.WriteLine("\n--- VERIFICANDO PUNTO 6: VERIFICACIÓN DE CORRIDA EN 0 DIFERENCIAS ---");
                        // Selects the first run row and triggers the window's own verify handler.
                        // Then, independently, it reloads the run by id from the store and checks
                        // that VerifyRun reports no differences.
                        win.Dispatcher.Invoke(() => {
                            DataGrid dgCorridas = (DataGrid)GetField(win, "dgCorridas");
                            dgCorridas.SelectedIndex = 0;

                            Button btnVerificarCorrida = (Button)GetField(win, "btnVerificarCorrida");
                            InvokeMethod(win, "Verificar_Click", btnVerificarCorrida, new RoutedEventArgs());

                            var corrida = (A1RunInfo)GetField(win, "_ultimaCorrida");
                            var csRec = store.Runs.LoadRun(corrida.Id);
                            var diffs = HAnnexService.VerifyRun(csRec);
                            Console.WriteLine("HAnnexService.VerifyRun diferencias encontradas: " + diffs.Count);
                            if (diffs.Count > 0) {
                                // Any differences are joined into the failure message, so the
                                // console shows every mismatch at once.
                                throw new Exception("Fallo: Se encontraron diferencias en la corrida aprobada: " + string.Join(", ", diffs));
                            }
                        });

                        string ssFinal = Path.Combine(screensDir, "05_historial_corridas.png");
                        SaveSnapshot(win, ssFinal);
                        Console.WriteLine("CAPTURA GENERADA: " + ssFinal);
                        Console.WriteLine("PUNTO 6: OK - Verificación de corrida arrojó exactamente 0 diferencias.");

                        // Imprimir los MessageBox que fueron atendidos automáticamente
                        Console.WriteLine("\n--- DIÁLOGOS DE INTERFAZ ATENDIDOS AUTOMÁTICAMENTE ---");
                        // The loop locks the collection itself, so a writer that locks the same
                        // object cannot change it during enumeration.
                        lock (interceptor.Captured)
                        {
                            foreach (string m in interceptor.Captured)
                                Console.WriteLine("  " + m);
                        }

                        Console.WriteLine("\n=== TODAS LAS VALIDACIONES HUMANAS COMPLETADAS CON ÉXITO ===");

                        // Runs on the UI thread because Close and Shutdown must be called there.
                        // Shutdown(0) makes app.Run return 0 to Main.
                        win.Dispatcher.Invoke(() => {
                            // Purgar flag de _sinGuardar para evitar el diálogo de cierre
                            typeof(AnexosHWindow).GetField("_sinGuardar", BindingFlags.NonPublic | BindingFlags.Instance)
                                .SetValue(win, false);
                            win.Close();
                            app.Shutdown(0);
                        });
                    }
                    catch (Exception ex)
                    {
                        // Any failed check lands here, including exceptions thrown inside
                        // Dispatcher.Invoke, which are rethrown on the calling worker thread. The
                        // error is printed in red and the console colour is then restored.
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("\nERROR EN VALIDACIÓN: " + ex.ToString());
                        Console.ResetColor();

                        // win is checked for null inside the lambda before use.
                        app.Dispatcher.Invoke(() => {
                            // Uses the application's dispatcher, which belongs to the same UI
                            // thread as the window.
                            if (win != null)
                            {
                                typeof(AnexosHWindow).GetField("_sinGuardar", BindingFlags.NonPublic | BindingFlags.Instance)
                                    .SetValue(win, false);
                                win.Close();
                            }
                            // Exit code 1 reaches Main through app.Run and marks the run as
                            // failed.
                            app.Shutdown(1);
                        });
                    }
                });

                // Abrir AnexosHWindow
                win = new AnexosHWindow(dbManager, 2026);
                // 1150 by 780 is above SaveSnapshot's 1100 by 750 minimum, so captures normally
                // use the window's real size.
                win.Width = 1150;
                win.Height = 780;
                win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                // Blocks this STA thread until the task calls app.Shutdown, with exit code 0 on
                // success or 1 on failure. Main returns that code.
                exitCode = app.Run(win);
            }
            finally
            {
                // Runs whether app.Run returns or throws, ending the interceptor once the UI
                // session is over.
                if (interceptor != null) interceptor.Dispose();
            }

            // Returns only after the inner finally has run. The outer finally then removes the
            // database file.
            return exitCode;
        }
        finally
        {
            // Deletion errors, such as a file still held open, are swallowed, so cleanup never
            // replaces the exit code or an exception already in flight.
            try { if (File.Exists(db)) File.Delete(db); } catch { }
        }
    }
}
