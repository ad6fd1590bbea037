/*
 * Runs the chat panel. Configure must be called first to supply the gate, the sidecar manager and
 * the company, database and period; until then a click on Send does nothing. Each send echoes the
 * question, makes sure the AI service is running and posts the question with the stored session
 * id. It then lists the answer or the error message, so consecutive questions continue one session
 * until Configure is called again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using FENTAZO_Desktop.AI.Infrastructure;

namespace FENTAZO_Desktop.AI.Views
{
    /// <summary>
    /// The AI chat panel: each question goes to the AI service's /ai/chat for the configured
    /// company, tenant database and period, and the answer or the error is listed below it.
    /// </summary>
    public partial class AiAssistantControl : UserControl
    {
        private AiFeatureGate _gate;
        private AiSidecarManager _sidecar;
        private AiServiceClient _client;
        private string _companyKey;
        private string _databasePath;
        private string _monthKey;
        /// <summary>
        /// Null until the first answer arrives. After that, each request carries the id the service
        /// returned, so the conversation stays in one session.
        /// </summary>
        private string _sessionId;

        public AiAssistantControl()
        {
            InitializeComponent();
        }

        public void Configure(AiFeatureGate gate, AiSidecarManager sidecar, string companyKey, string databasePath, string monthKey)
        {
            _gate = gate;
            _sidecar = sidecar;
            _client = new AiServiceClient(gate.AiServiceBaseUrl, gate.AiServiceTimeoutSeconds);
            _companyKey = companyKey;
            _databasePath = databasePath;
            _monthKey = monthKey;
            _sessionId = null;
        }

        private async void BtnSend_Click(object sender, RoutedEventArgs e)
        {
            string prompt = TxtPrompt.Text.Trim();
            if (prompt.Length == 0 || _client == null)
                return;

            TxtPrompt.Clear();
            LstMessages.Items.Add("Usted: " + prompt);
            // Stays disabled until the finally block, so a second click cannot start an
            // overlapping request.
            BtnSend.IsEnabled = false;
            try
            {
                await _sidecar.EnsureRunningAsync();
                var response = await _client.ChatAsync(new ChatRequestDto
                {
                    CompanyId = _companyKey,
                    TenantDbPath = _databasePath,
                    Period = _monthKey,
                    SessionId = _sessionId,
                    Prompt = prompt,
                    EnableProcessHelp = _gate.EnableAiProcessHelp,
                    EnableDbInsight = _gate.EnableAiDbInsight
                });
                _sessionId = response.SessionId;
                LstMessages.Items.Add("AI: " + response.Answer);
            }
            catch (Exception ex)
            {
                LstMessages.Items.Add("Error: " + ex.Message);
            }
            finally
            {
                BtnSend.IsEnabled = true;
                // The list is never empty here, since the question was added before the request.
                LstMessages.ScrollIntoView(LstMessages.Items[LstMessages.Items.Count - 1]);
            }
        }
    }
}
