/*
 * Translates WPF user-interface text between Spanish and English using one built-in
 * Spanish-to-English table, and remembers the chosen language in the plugin settings. GetLanguage
 * and SetLanguage read and write that choice. Translate looks a string up in the table, forward
 * for English and by scanning values for Spanish, and TranslateFormat does the same before filling
 * placeholders. ApplyToVisualTree walks a live element tree and rewrites the text, headers and
 * string tooltips of the controls it recognises, so a caller normally reads the language first and
 * then passes it to these methods.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NorviLin.Core.Services.Ui
{
    /// <summary>
    /// Holds no per-instance state, so any window can use it directly; the tree-walking methods
    /// change WPF elements and therefore have to run on the thread that owns those elements.
    /// </summary>
    internal static class UiLocalizationService
    {
        /// <summary>
        /// Settings key holding the language code; only "en" and "es" are recognised when it is
        /// read back, and SetLanguage writes one of those two.
        /// </summary>
        private const string UiLanguageKey = "NorviLin.Ui.Language";
        /// <summary>
        /// Keys are Spanish UI strings and values their English text; key lookups ignore case, so
        /// "BUSCAR" finds "Buscar". Many phrases are listed both with and without accents so that
        /// both spellings translate. Keys repeated further down are set through the indexer, so no
        /// exception is thrown and the last assignment wins, e.g. "Origen" ends as "Origin", not
        /// "Source".
        /// </summary>
        private static readonly Dictionary<string, string> EsToEn = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Configuracion del panel"] = "Panel settings",
            ["Configuración del panel"] = "Panel settings",
            ["Idioma / Language:"] = "Language:",
            ["Español"] = "Spanish",
            ["Cuenta Calsavex Cloud"] = "Calsavex Cloud account",
            ["Estado de sesion CalsavexCloudLogin"] = "CalsavexCloudLogin session status",
            ["Estado de sesión CalsavexCloudLogin"] = "CalsavexCloudLogin session status",
            ["Este plugin depende del conector central CalsavexCloudLogin."] = "This plugin depends on the central CalsavexCloudLogin connector.",
            ["Abrir CalsavexCloud Login"] = "Open CalsavexCloud Login",
            ["Gestion de sesion delegada a CalsavexCloudLogin."] = "Session management delegated to CalsavexCloudLogin.",
            ["CalsavexCloudLogin no esta instalado. Se abrio PackageManager; busca 'oriolcloudlogin'."] = "CalsavexCloudLogin is not installed. PackageManager was opened; search for 'oriolcloudlogin'.",
            ["Estado de cuenta: sin sesion"] = "Account status: signed out",
            ["Estado de cuenta: sin sesión"] = "Account status: signed out",
            ["Estado de cuenta: licencia activa"] = "Account status: active license",
            ["Estado de cuenta: licencia inactiva"] = "Account status: inactive license",
            ["Sin sesion iniciada"] = "Signed out",
            ["Sin sesión iniciada"] = "Signed out",
            ["Inicia sesion para continuar"] = "Sign in to continue",
            ["Inicia sesión para continuar"] = "Sign in to continue",
            ["Iniciar sesion con Google"] = "Sign in with Google",
            ["Iniciar sesión con Google"] = "Sign in with Google",
            ["Gestionar cuenta / licencia"] = "Manage account / license",
            ["Restaurar contraseña"] = "Reset password",
            ["Restaurar contrasena"] = "Reset password",
            ["Refrescar estado"] = "Refresh status",
            ["Abrir Calsavex Web"] = "Open Calsavex Web",
            ["Funciones habilitadas"] = "Enabled features",
            ["Funciones activas: -"] = "Enabled features: -",
            ["Config."] = "Config",
            ["Productos"] = "Products",
            ["Costeo IA"] = "AI Costing",
            ["APU"] = "APU",
            ["Costeo"] = "Costing",
            ["Seleccionar"] = "Select",
            ["Añadir selección"] = "Add selection",
            ["Anadir seleccion"] = "Add selection",
            ["Aislar selección"] = "Isolate selection",
            ["Aislar seleccion"] = "Isolate selection",
            ["Añadir/Quitar"] = "Add/Remove",
            ["Anadir/Quitar"] = "Add/Remove",
            ["Buscar"] = "Search",
            ["Búsqueda avanzada"] = "Advanced search",
            ["Busqueda avanzada"] = "Advanced search",
            ["Categoría"] = "Category",
            ["Categoria"] = "Category",
            ["Diámetro"] = "Diameter",
            ["Diametro"] = "Diameter",
            ["Cuantía [Kg/M3]"] = "Rebar ratio [Kg/M3]",
            ["Cuantia [Kg/M3]"] = "Rebar ratio [Kg/M3]",
            ["Plano de fabricación"] = "Fabrication drawing",
            ["Plano de fabricacion"] = "Fabrication drawing",
            ["Panel único"] = "Single panel",
            ["Panel unico"] = "Single panel",
            ["Masa (kg/m³)"] = "Mass (kg/m³)",
            ["Sin sesión"] = "Signed out",
            ["Sin sesion"] = "Signed out",
            ["Sesión: sin iniciar"] = "Session: signed out",
            ["Sesion: sin iniciar"] = "Session: signed out",
            ["Sesión: activa"] = "Session: active",
            ["Sesion: activa"] = "Session: active",
            ["Licencia: no validada"] = "License: not validated",
            ["Licencia: activa"] = "License: active",
            ["Licencia: inactiva"] = "License: inactive",
            ["Licencia: error de validación"] = "License: validation error",
            ["Licencia: error de validacion"] = "License: validation error",
            ["Iniciar sesión / Licencia"] = "Sign in / License",
            ["Iniciar sesion / Licencia"] = "Sign in / License",
            ["Calsavex Cloud: sin sesión. Inicia sesión en Config."] = "Calsavex Cloud: signed out. Sign in in Config.",
            ["Calsavex Cloud: sin sesion. Inicia sesion en Config."] = "Calsavex Cloud: signed out. Sign in in Config.",
            ["Cuenta Calsavex Cloud - NorviLin"] = "Calsavex Cloud Account - NorviLin",
            ["Cuenta Calsavex Cloud - CalsavexLayout"] = "Calsavex Cloud Account - CalsavexLayout",
            ["Cerrar"] = "Close",
            ["Email"] = "Email",
            ["Password"] = "Password",
            ["Inicia sesion con Calsavex Web (Google) para activar tu licencia y desbloquear funciones."] = "Sign in with Calsavex Web (Google) to activate your license and unlock features.",
            ["Inicia sesión con Calsavex Web (Google) para activar tu licencia y desbloquear funciones."] = "Sign in with Calsavex Web (Google) to activate your license and unlock features.",
            ["Iniciar sesion con Google (Web)"] = "Sign in with Google (Web)",
            ["Iniciar sesión con Google (Web)"] = "Sign in with Google (Web)",
            ["Iniciar sesion con email"] = "Sign in with email",
            ["Iniciar sesión con email"] = "Sign in with email",
            ["Sincronizar desde web"] = "Sync from web",
            ["Iniciar sesión"] = "Sign in",
            ["Iniciar sesion"] = "Sign in",
            ["Cerrar sesión"] = "Sign out",
            ["Cerrar sesion"] = "Sign out",
            ["Activar este equipo"] = "Activate this device",
            ["Desactivar este equipo"] = "Deactivate this device",
            ["Buscar actualización"] = "Check for update",
            ["Buscar actualizacion"] = "Check for update",
            ["Actualización: sin verificar"] = "Update: not checked",
            ["Actualizacion: sin verificar"] = "Update: not checked",
            ["Estado: listo"] = "Status: ready",
            ["Inicia sesión para activar tu licencia y desbloquear funciones de NorviLin."] = "Sign in to activate your license and unlock NorviLin features.",
            ["Inicia sesion para activar tu licencia y desbloquear funciones de NorviLin."] = "Sign in to activate your license and unlock NorviLin features.",
            ["Funciones activas:"] = "Enabled features:",
            ["Actualizar"] = "Refresh",
            ["Eliminar"] = "Delete",
            ["Editar"] = "Edit",
            ["Guardar"] = "Save",
            ["Cancelar"] = "Cancel",
            ["Copiar"] = "Copy",
            ["Exportar"] = "Export",
            ["Importar"] = "Import",
            ["Cargar"] = "Load",
            ["Abrir"] = "Open",
            ["Activar"] = "Activate",
            ["Desactivar"] = "Deactivate",
            ["Layout"] = "Layout",
            ["M2D"] = "M2D",
            ["Armadura"] = "Rebar",
            ["Avance"] = "Progress",
            ["Resumen"] = "Summary",
            ["Des-resumir"] = "Un-summarize",
            ["Calcular"] = "Calculate",
            ["Limpiar"] = "Clear",
            ["Aislar filas"] = "Isolate rows",

            ["Cantidad"] = "Quantity",
            ["Cant."] = "Qty.",
            ["Cant [und]"] = "Qty [unit]",
            ["Volumen [m3]"] = "Volume [m3]",
            ["Vol. [m3]"] = "Vol. [m3]",
            ["Peso [Kg]"] = "Weight [Kg]",
            ["Nombre"] = "Name",
            ["Capa"] = "Layer",
            ["Tipo de objeto"] = "Object type",
            ["Cualquiera"] = "Any",
            ["Exacto"] = "Exact",
            ["Incluir subcapas"] = "Include sublayers",
            ["Buscar (sólidos cerrados)"] = "Search (closed solids)",
            ["Buscar (solidos cerrados)"] = "Search (closed solids)",
            ["Sólido interior"] = "Inner solid",
            ["Solido interior"] = "Inner solid",

            ["Conecta tu cuenta para activar licencia y funciones de CalsavexLayout."] = "Connect your account to activate license and features for CalsavexLayout.",
            ["Refrescar"] = "Refresh",
            ["Sesión sincronizada."] = "Session synced.",
            ["Sesion sincronizada."] = "Session synced.",
            ["Estado cloud actualizado."] = "Cloud status refreshed.",
            ["General"] = "General",
            ["Generar Layout"] = "Generate Layout",
            ["Generar texto"] = "Generate text",
            ["Guardar Backup de planos"] = "Save drawing backup",
            ["Guardar ruta"] = "Save path",
            ["Historial pieza"] = "Piece history",
            ["Historial planos"] = "Drawing history",
            ["Hoja de cubicación"] = "Takeoff sheet",
            ["Hoja de cubicacion"] = "Takeoff sheet",
            ["Importar APUs"] = "Import APUs",
            ["Importar Excel"] = "Import Excel",
            ["Importar respaldo"] = "Import backup",
            ["Imprimir"] = "Print",
            ["Incluir Bottom"] = "Include Bottom",
            ["INS.explorer"] = "INS.explorer",
            ["IVA"] = "VAT",
            ["Jornal"] = "Labor rate",
            ["Largo"] = "Length",
            ["Listo."] = "Ready.",
            ["Mano de obra"] = "Labor",
            ["Mano de obra a usar"] = "Labor to use",
            ["Materiales"] = "Materials",
            ["Materiales a usar"] = "Materials to use",
            ["Modo edición activo"] = "Edit mode active",
            ["Modo edicion activo"] = "Edit mode active",
            ["Moneda"] = "Currency",
            ["Monto"] = "Amount",
            ["Navegador de catálogo APU (doble clic en Nombre para editar)"] = "APU catalog browser (double click Name to edit)",
            ["Navegador de catalogo APU (doble clic en Nombre para editar)"] = "APU catalog browser (double click Name to edit)",
            ["Neto"] = "Net",
            ["Nombre Proyecto"] = "Project name",
            ["Nota opcional"] = "Optional note",
            ["Noticias: sin solicitudes activas."] = "News: no active requests.",
            ["Nueva variable"] = "New variable",
            ["Observaciones"] = "Notes",
            ["Ordenar ascendente"] = "Sort ascending",
            ["Ordenar descendente"] = "Sort descending",
            ["Ordenar por fecha"] = "Sort by date",
            ["Origen"] = "Source",
            ["Padding"] = "Padding",
            ["Peso"] = "Weight",
            ["Pieza"] = "Piece",
            ["Pieza seleccionada:"] = "Selected piece:",
            ["Pieza:"] = "Piece:",
            ["Plano"] = "Drawing",
            ["Planos"] = "Drawings",
            ["Plantilla Layout"] = "Layout template",
            ["Precio"] = "Price",
            ["Presupuesto"] = "Budget",
            ["Presupuesto piezas"] = "Piece budget",
            ["Preview layout"] = "Layout preview",
            ["Previsualizacion en viewport Rhino"] = "Preview in Rhino viewport",
            ["Previsualización en viewport Rhino"] = "Preview in Rhino viewport",
            ["Prioridad"] = "Priority",
            ["Quitar"] = "Remove",
            ["Quitar fila"] = "Remove row",
            ["Reconocer"] = "Acknowledge",
            ["Resolver"] = "Resolve",
            ["Renombrar"] = "Rename",
            ["Restaurar"] = "Restore",
            ["Restaurar orden original"] = "Restore original order",
            ["Resumen costos"] = "Cost summary",
            ["Resumir"] = "Summarize",
            ["Ruta Draw.Form"] = "Draw.Form path",
            ["Ruta..."] = "Path...",
            ["Seleccionar APU para editar."] = "Select APU to edit.",
            ["Seleccionar armadura"] = "Select rebar",
            ["Seleccionar grupo"] = "Select group",
            ["Seleccionar insertos"] = "Select inserts",
            ["Seleccionar panel"] = "Select panel",
            ["Seleccionar por marca"] = "Select by mark",
            ["Sep. preview"] = "Preview spacing",
            ["Sin adicionales."] = "No add-ons.",
            ["Sin datos importados."] = "No imported data.",
            ["Sin datos todavía."] = "No data yet.",
            ["Sin datos todavia."] = "No data yet.",
            ["Sin solicitudes activas."] = "No active requests.",
            ["Sincronizar con Calsavex_Tracking"] = "Sync with Calsavex_Tracking",
            ["Sincronizar desde cubicación"] = "Sync from takeoff",
            ["Sincronizar desde cubicacion"] = "Sync from takeoff",
            ["Sincronizar piezas"] = "Sync pieces",
            ["Solicitante"] = "Requester",
            ["Solicitud"] = "Request",
            ["Solo objetos visibles"] = "Visible objects only",
            ["Subtotal"] = "Subtotal",
            ["Tabla de costeo"] = "Costing table",
            ["Terminado"] = "Completed",
            ["Textos del presupuesto"] = "Budget texts",
            ["Tipo"] = "Type",
            ["Titulo"] = "Title",
            ["Título"] = "Title",
            ["Total"] = "Total",
            ["Total materiales"] = "Total materials",
            ["Total mano de obra"] = "Total labor",
            ["Total equipos"] = "Total equipment",
            ["Total presupuesto neto"] = "Total net budget",
            ["Total presupuesto con IVA"] = "Total budget with VAT",
            ["Totales"] = "Totals",
            ["Totales del APU"] = "APU totals",
            ["Totales presupuesto"] = "Budget totals",
            ["Totales presupuesto piezas"] = "Piece budget totals",
            ["Unidades layout"] = "Layout units",
            ["Usar"] = "Use",
            ["Usuario"] = "User",
            ["Valor"] = "Value",
            ["Valor APU"] = "APU value",
            ["Valor total venta"] = "Total sale value",
            ["Venta"] = "Sale",
            ["Ver"] = "View",
            ["Ver adjuntos"] = "View attachments",
            ["Version antes"] = "Version before",
            ["Version después"] = "Version after",
            ["Version despues"] = "Version after",
            ["Vigencia"] = "Validity",
            ["Vista"] = "View",
            ["Vista Layout"] = "Layout view",


            ["Estado: conectado"] = "Status: connected",
            ["Estado: no conectado"] = "Status: disconnected",

            ["Conexión CalsavexCloudLogin: conectada"] = "CalsavexCloudLogin connection: connected",
            ["Conexión CalsavexCloudLogin: no conectada"] = "CalsavexCloudLogin connection: disconnected",
            ["Conexión CalsavexCloudLogin: no instalado"] = "CalsavexCloudLogin connection: not installed",
            ["Sesión conectada"] = "Connected session",
            ["Sin sesión en CalsavexCloudLogin"] = "No session in CalsavexCloudLogin",
            ["Debes iniciar sesión en CalsavexCloudLogin para usar NorviLin."] = "You must sign in to CalsavexCloudLogin to use NorviLin.",
            ["CalsavexCloudLogin no está instalado. Instala el conector para continuar."] = "CalsavexCloudLogin is not installed. Install the connector to continue.",
            ["Sesión detectada correctamente desde CalsavexCloudLogin."] = "Session detected correctly from CalsavexCloudLogin.",
            ["1) Haz clic en 'Abrir Package Manager'.\n2) Busca 'oriolcloudlogin'.\n3) Instala el plugin y reinicia Rhino.\n4) Luego abre 'CalsavexCloud > Login' para iniciar sesión."] = "1) Click 'Open Package Manager'.\n2) Search for 'oriolcloudlogin'.\n3) Install the plugin and restart Rhino.\n4) Then open 'CalsavexCloud > Login' to sign in.",
            ["1) Abre 'CalsavexCloud > Login'.\n2) Inicia sesión en tu cuenta CalsavexCloud.\n3) Vuelve a esta pestaña para confirmar estado."] = "1) Open 'CalsavexCloud > Login'.\n2) Sign in to your CalsavexCloud account.\n3) Return to this tab to confirm the status.",
            ["Configuración IA"] = "AI settings",
            ["Conexión cloud: sin sesión"] = "Cloud connection: signed out",
            ["API IA guardada."] = "AI API saved.",
            ["API IA eliminada."] = "AI API removed.",
            ["Sesión: activa ({0})"] = "Session: active ({0})",
            ["Licencia: activa | status={0} | dispositivos={1}/{2}"] = "License: active | status={0} | devices={1}/{2}",
            ["Licencia: inactiva | status={0} | dispositivos={1}/{2}"] = "License: inactive | status={0} | devices={1}/{2}",
            ["Estado: {0}"] = "Status: {0}",
            ["Ingresa email y password para iniciar sesión cloud."] = "Enter email and password to sign in to the cloud.",
            ["Sesión iniciada: {0}"] = "Session started: {0}",
            ["Abriendo login web de Calsavex Cloud (Google)..."] = "Opening Calsavex Cloud web login (Google)...",
            ["Sesión sincronizada desde web."] = "Session synced from the web.",
            ["Sesión cloud cerrada."] = "Cloud session signed out.",
            ["Equipo activado. Estado licencia: {0}"] = "Device activated. License status: {0}",
            ["Equipo desactivado. Estado licencia: {0}"] = "Device deactivated. License status: {0}",
            ["Versión cloud consultada."] = "Cloud version checked.",
            ["Version cloud consultada."] = "Cloud version checked.",
            ["Abriendo Calsavex Cloud web para sincronizar sesión..."] = "Opening Calsavex Cloud web to sync the session...",
            ["Abriendo Calsavex Cloud web para sincronizar sesion..."] = "Opening Calsavex Cloud web to sync the session...",
            ["Calsavex Cloud web abierto."] = "Calsavex Cloud web opened.",
            ["Cloud: {0}"] = "Cloud: {0}",
            ["Descarga cancelada."] = "Download canceled.",
            ["Descargando actualización..."] = "Downloading update...",
            ["Descargando actualizacion..."] = "Downloading update...",
            ["Checksum SHA256 inválido. La descarga fue descartada por seguridad."] = "Invalid SHA256 checksum. The download was discarded for safety.",
            ["Checksum SHA256 invalido. La descarga fue descartada por seguridad."] = "Invalid SHA256 checksum. The download was discarded for safety.",
            ["Update descargado y validado (SHA256 OK)."] = "Update downloaded and validated (SHA256 OK).",
            ["Descargar NorviLin {0}"] = "Download NorviLin {0}",
            ["Versión actual: {0}\nLatest: {1}\n\n¿Descargar paquete de actualización ahora?"] = "Current version: {0}\nLatest: {1}\n\nDownload the update package now?",
            ["Version actual: {0}\nLatest: {1}\n\n¿Descargar paquete de actualizacion ahora?"] = "Current version: {0}\nLatest: {1}\n\nDownload the update package now?",
            ["Archivo validado:\n{0}\n\nInstálalo según tu flujo Rhino."] = "Validated file:\n{0}\n\nInstall it according to your Rhino workflow.",
            ["Archivo validado:\n{0}\n\nInstalalo segun tu flujo Rhino."] = "Validated file:\n{0}\n\nInstall it according to your Rhino workflow.",
            ["Configuración API IA"] = "AI API settings",
            ["Configuracion API IA"] = "AI API settings",
            ["Guarda tu API key de OpenAI por usuario (protegida en este equipo)."] = "Save your OpenAI API key per user (protected on this device).",
            ["Modelo"] = "Model",
            ["Transporte"] = "Transport",
            ["CargaTotal"] = "Total load",
            ["Viajes extra"] = "Extra trips",
            ["CargaMax."] = "Max load",
            ["N.Viajes"] = "Trips",
            ["Origen"] = "Origin",
            ["Destino"] = "Destination",
            ["Recalcular"] = "Recalculate",
            ["Simular ruta"] = "Simulate route",
            ["Vista mapa"] = "Map view",
            ["Abrir en Google Maps"] = "Open in Google Maps",
            ["Factor"] = "Factor",
            ["Distancia"] = "Distance",
            ["Duración"] = "Duration",
            ["Duracion"] = "Duration",
            ["Costo unit."] = "Unit cost",
            ["Enviar a presupuesto"] = "Send to budget",
            ["Estado: listo para calcular rutas."] = "Status: ready to calculate routes.",
            ["Simula una ruta para visualizar el trazado."] = "Simulate a route to preview the path.",
            ["Autocompletado listo. Configura GOOGLE_MAPS_API_KEY u CALSAVEX_GOOGLE_MAPS_API_KEY."] = "Autocomplete ready. Configure GOOGLE_MAPS_API_KEY or CALSAVEX_GOOGLE_MAPS_API_KEY.",
            ["Escribe al menos 3 caracteres para sugerencias."] = "Type at least 3 characters for suggestions.",
            ["Falta API key de Google Maps. Usa GOOGLE_MAPS_API_KEY u CALSAVEX_GOOGLE_MAPS_API_KEY."] = "Google Maps API key is missing. Use GOOGLE_MAPS_API_KEY or CALSAVEX_GOOGLE_MAPS_API_KEY.",
            ["Consultando sugerencias de dirección..."] = "Requesting address suggestions...",
            ["Sin sugerencias para ese texto."] = "No suggestions for that text.",
            ["Error al consultar sugerencias: {0}"] = "Error requesting suggestions: {0}",
            ["Formulario de presupuesto"] = "Budget form",
            ["Empresa y cotización"] = "Company and quote",
            ["Empresa y cotizacion"] = "Company and quote",
            ["Empresa"] = "Company",
            ["Rut empresa"] = "Company tax ID",
            ["Dirección"] = "Address",
            ["Direccion"] = "Address",
            ["Contacto empresa"] = "Company contact",
            ["Contacto"] = "Contact",
            ["Web / correo"] = "Website / email",
            ["Título"] = "Title",
            ["Titulo"] = "Title",
            ["Numero cotizacion"] = "Quote number",
            ["Número cotización"] = "Quote number",
            ["Fecha emision"] = "Issue date",
            ["Fecha emisión"] = "Issue date",
            ["Valor UF"] = "UF value",
            ["Cliente y ejecutivo"] = "Client and account manager",
            ["Empresa cliente"] = "Client company",
            ["Ejecutivo"] = "Account manager",
            ["Rut cliente"] = "Client tax ID",
            ["Email ejecutivo"] = "Account manager email",
            ["Giro"] = "Business activity",
            ["Telefono ejecutivo"] = "Account manager phone",
            ["Tel. ejecutivo"] = "Account manager phone",
            ["Direccion cliente"] = "Client address",
            ["Dirección cliente"] = "Client address",
            ["Dir. cliente"] = "Client address",
            ["Email cliente"] = "Client email",
            ["Telefono cliente"] = "Client phone",
            ["Tel. cliente"] = "Client phone",
            ["Totales y condiciones"] = "Totals and terms",
            ["ctdad [unidad]"] = "qty [unit]",
            ["Generar texto"] = "Generate text",
            ["Exportar PDF"] = "Export PDF",
            ["PROYECTO"] = "PROJECT",
            ["Cliente"] = "Client",
            ["Moneda"] = "Currency",
            ["m3 de hormigón"] = "m3 of concrete",
            ["m3 de hormigon"] = "m3 of concrete",
            ["Endpoint puente Odoo (Vercel API)"] = "Odoo bridge endpoint (Vercel API)",
            ["Token API puente (Bearer, opcional)"] = "Bridge API token (Bearer, optional)",
            ["Exportar a Odoo"] = "Export to Odoo",
            ["APU listo."] = "APU ready.",
            ["Peso pieza:"] = "Piece weight:",
            ["P.U. ITEM:"] = "Unit price ITEM:",
            ["Precio ITEM:"] = "ITEM price:",
            ["Peso total piezas"] = "Total piece weight",
            ["Dens. hormigón [kg/m3]"] = "Concrete density [kg/m3]",
            ["Dens. hormigon [kg/m3]"] = "Concrete density [kg/m3]",
            ["Totales Itemizado"] = "Takeoff totals",
            ["Tabla base de transporte (referencia desde Excel sheet 'Transporte')."] = "Base transport table (reference from Excel sheet 'Transporte').",
            ["Quitar fila"] = "Remove row",
            ["Estado: tabla editable. Puedes crear/editar filas y restaurar valores por defecto."] = "Status: editable table. You can create/edit rows and restore default values.",
            ["Proyecto | 0 fila(s) para redactar"] = "Project | 0 row(s) to draft",
            ["N° cot."] = "Quote No.",
            ["Emisión"] = "Issue date",
            ["Sincronizar piezas"] = "Sync pieces",
            ["Formato CLP: 11.000.000 y decimales con coma. En filas automáticas sólo puedes editar Factor y P.U."] = "CLP format: 11,000,000 and decimals with comma. In automatic rows you can only edit Factor and unit price.",
            ["Totales presupuesto"] = "Budget totals",
            ["Textos del presupuesto"] = "Budget texts",
            ["Export.Excel"] = "Export Excel",
            ["Costeo IA"] = "AI Costing",
            ["Importar Excel"] = "Import Excel",
            ["Exportar Excel"] = "Export Excel",
            ["No se pudo abrir dashboard: {0}"] = "Could not open dashboard: {0}",
            ["Sincronizando sesión cloud desde web..."] = "Syncing cloud session from the web...",
            ["No se pudo sincronizar sesión web: {0}"] = "Could not sync web session: {0}",
            ["Estado cloud sincronizado."] = "Cloud status synced.",
            ["No se pudo sincronizar cloud: {0}"] = "Could not sync cloud: {0}",
            ["No se pudo abrir recuperación: {0}"] = "Could not open recovery: {0}",
            ["Update: actual {0} | latest {1}"] = "Update: current {0} | latest {1}",
            ["Update: {0} descargado OK"] = "Update: {0} downloaded OK",
        };

        /// <summary>
        /// Returns the stored UI language, defaulting to English. Surrounding whitespace is trimmed
        /// and case is ignored, so " ES " gives Spanish; an empty or missing value, any other code,
        /// or an exception while reading settings all give English.
        /// </summary>
        public static UiLanguage GetLanguage()
        {
            try
            {
                // The null-conditional Trim and the ?? fallback turn a null from GetString into an
                // empty string, which then falls through to the English default.
                var raw = NorviLinPlugin.Instance.Settings.GetString(UiLanguageKey, string.Empty)?.Trim() ?? string.Empty;
                if (string.Equals(raw, "en", StringComparison.OrdinalIgnoreCase))
                    return UiLanguage.English;
                // Only the exact code "es" selects Spanish; a value such as "es-CL" or "spanish"
                // falls through to English.
                if (string.Equals(raw, "es", StringComparison.OrdinalIgnoreCase))
                    return UiLanguage.Spanish;
            }
            catch
            {
            }

            // Reached for every unrecognised value and after a swallowed exception, so a failure
            // to read settings still leaves the caller with a language.
            return UiLanguage.English;
        }

        /// <summary>
        /// Stores "en" for English and "es" for every other value, so a round trip through
        /// GetLanguage keeps English and Spanish as they were. A failure to write is swallowed and
        /// is not reported to the caller.
        /// </summary>
        public static void SetLanguage(UiLanguage language)
        {
            try
            {
                NorviLinPlugin.Instance.Settings.SetString(UiLanguageKey, language == UiLanguage.English ? "en" : "es");
            }
            catch
            {
                // No romper el panel si Rhino no permite guardar settings.
            }
        }

        /// <summary>
        /// Returns the text in the requested language, or the input unchanged when the table has no
        /// entry for it. Matching is on the whole string, ignoring case but not surrounding
        /// whitespace or punctuation, so "Buscar" becomes "Search" while "Buscar:" is left as it
        /// is. Null, empty and whitespace-only input come back as given, null included, even though
        /// the return type is non-nullable.
        /// </summary>
        public static string Translate(string? value, UiLanguage language)
        {
            if (string.IsNullOrWhiteSpace(value))
                return value!;

            // Spanish is the reverse direction: there is no English-keyed index, so every entry is
            // scanned and the first one whose English value matches supplies its Spanish key.
            // Where several Spanish keys share one English value, e.g. "Actualizar" and
            // "Refrescar" both map to "Refresh", the key returned depends on the dictionary's
            // enumeration order.
            if (language == UiLanguage.Spanish)
            {
                // The scan costs time in proportion to the table size on each call, and ApplyNode
                // may call Translate more than once for a single node.
                foreach (var kvp in EsToEn)
                {
                    // Case is ignored here as well, so "refresh" and "REFRESH" both find a Spanish
                    // key.
                    if (string.Equals(kvp.Value, value, StringComparison.OrdinalIgnoreCase))
                        return kvp.Key;
                }

                // No English value matched. Text that is already Spanish usually ends here and is
                // returned unchanged, unless it also appears as an English value, as "General"
                // does.
                return value;
            }

            // Any language other than Spanish takes this forward path, a single case-insensitive
            // key lookup: "cantidad" gives "Quantity", and text that is not a key, such as English
            // that was already translated, stays as it is.
            return EsToEn.TryGetValue(value, out var translated) ? translated : value;
        }

        /// <summary>
        /// Translates the template itself and then fills the placeholders, so the table has to hold
        /// the template with its {0}-style markers rather than the finished text. For example,
        /// (English, "Estado: {0}", "ok") gives "Status: ok". Formatting uses the current culture,
        /// so numeric and date arguments follow the user's regional settings.
        /// </summary>
        public static string TranslateFormat(UiLanguage language, string template, params object[] args)
        {
            var translated = Translate(template, language);
            // With null or empty args, string.Format is skipped and a template containing literal
            // braces is returned as is. With args, a placeholder index beyond the supplied
            // arguments makes string.Format throw a FormatException.
            return args is { Length: > 0 }
                ? string.Format(System.Globalization.CultureInfo.CurrentCulture, translated, args)
                : translated;
        }

        /// <summary>
        /// Translates an element and its visual descendants in place. Only what is in the visual
        /// tree at call time is reached, so content created later needs another call. Because
        /// Spanish mode maps English values back, calling this again with the other language
        /// switches text the table knows in either direction.
        /// </summary>
        public static void ApplyToVisualTree(DependencyObject root, UiLanguage language)
        {
            // A null root is ignored rather than causing an exception.
            if (root == null)
                return;

            // ApplyNode has no case for Window.Title, so a window passed as the root gets its
            // title translated here.
            if (root is Window window)
                window.Title = Translate(window.Title, language);

            // Traverse passes only descendants to its action, so the root is handled here
            // explicitly, before its descendants are visited in depth-first order.
            ApplyNode(root, language);
            Traverse(root, node => ApplyNode(node, language));
        }

        /// <summary>
        /// Rewrites the text-bearing property of one node according to its type. The switch takes
        /// the first case whose type and guard both match, and most cases act only on plain string
        /// content or headers. Content that is itself an element, such as a TextBlock inside a
        /// Button, is translated when the traversal reaches that element instead.
        /// </summary>
        private static void ApplyNode(DependencyObject node, UiLanguage language)
        {
            switch (node)
            {
                case TextBlock textBlock:
                    // Text is written back only when the translation differs by ordinal
                    // comparison, so a TextBlock whose text the table does not know is not
                    // reassigned.
                    var translatedText = Translate(textBlock.Text, language);
                    if (!string.Equals(translatedText, textBlock.Text, StringComparison.Ordinal))
                        textBlock.Text = translatedText;
                    break;
                // The guard calls Translate and compares with !=, which is ordinal string
                // equality, so a Button whose string has no translation matches no case and is
                // left untouched. On a match, Translate runs a second time to produce the value.
                case Button button when button.Content is string buttonText && Translate(buttonText, language) != buttonText:
                    button.Content = Translate(buttonText, language);
                    break;
                // Same guarded pattern as Button: non-string content and untranslatable text fall
                // through with no change.
                case CheckBox checkBox when checkBox.Content is string checkBoxText && Translate(checkBoxText, language) != checkBoxText:
                    checkBox.Content = Translate(checkBoxText, language);
                    break;
                // From this case on, string content and headers are assigned without a guard, even
                // when Translate returns the same string.
                case ComboBoxItem comboBoxItem when comboBoxItem.Content is string comboText:
                    comboBoxItem.Content = Translate(comboText, language);
                    break;
                case GroupBox groupBox when groupBox.Header is string groupText:
                    groupBox.Header = Translate(groupText, language);
                    break;
                case TabItem tabItem when tabItem.Header is string tabText:
                    tabItem.Header = Translate(tabText, language);
                    break;
                case MenuItem menuItem when menuItem.Header is string menuText:
                    menuItem.Header = Translate(menuText, language);
                    break;
                case Expander expander when expander.Header is string expanderText:
                    expander.Header = Translate(expanderText, language);
                    break;
                // DataGridColumn is not a visual element, so the traversal never visits columns;
                // their headers are translated here through the Columns collection, and only
                // headers that are plain strings are changed.
                case DataGrid grid:
                    foreach (var column in grid.Columns)
                    {
                        if (column.Header is string columnText)
                            column.Header = Translate(columnText, language);
                    }
                    break;
            }

            // Runs after the switch for every FrameworkElement, whichever case matched, so a
            // TextBlock or Button also gets its string tooltip translated. A tooltip set as a
            // ToolTip object or another element is not touched.
            if (node is FrameworkElement element && element.ToolTip is string tooltip && Translate(tooltip, language) != tooltip)
                element.ToolTip = Translate(tooltip, language);
        }

        /// <summary>
        /// Depth-first, pre-order walk over visual children only: each child receives the action
        /// before its own children are visited, and the starting node itself is never passed to the
        /// action. Recursion depth equals the depth of the tree.
        /// </summary>
        private static void Traverse(DependencyObject root, Action<DependencyObject> action)
        {
            // A leaf reports zero children, which ends the recursion for that branch.
            var count = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                action(child);
                Traverse(child, action);
            }
        }
    }
}
