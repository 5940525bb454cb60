using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;

namespace Spanner2 {
    /// <summary>The AI chat's and the MCP link's state, shared by AIObjects, AIChatX and the AI tools.</summary>
    public partial class AppObj {

        /// <summary>The AI service's address: the web site set in the settings (aspSite), read as it now stands.</summary>
        public string AIAPIBaseUrl => Properties.Settings.Default.aspSite;

        /// <summary>The access code sent with AI requests, from the installation's settings (guid), read as it now stands.</summary>
        public string AIaccessCode => Properties.Settings.Default.guid;

        private string aIModelName = string.Empty;
        public string AIModelName { get => aIModelName; set { aIModelName = value; NotifyPropertyChanged(); } }

        private int aImodelIndex;
        public int AImodelIndex { get => aImodelIndex; set { aImodelIndex = value; NotifyPropertyChanged(); } }

        /// <summary>The models the user may choose: String1 the code, String2 the description, String3 the provider.</summary>
        public ObservableCollection<StringStringStringObj> AIModelOptions { get; } = new ObservableCollection<StringStringStringObj>();

        private int aICreditsRemaining;
        public int AICreditsRemaining { get => aICreditsRemaining; set { aICreditsRemaining = value; NotifyPropertyChanged(); } }

        private int contextLength, inputTokens;
        public int ContextLength { get => contextLength; set { contextLength = value; NotifyPropertyChanged(); } }
        public int InputTokens { get => inputTokens; set { inputTokens = value; NotifyPropertyChanged(); } }

        /// <summary>The messages the chat panel shows.</summary>
        public ObservableCollection<AIObjects.MessageData> AIUIMessages { get; } = new ObservableCollection<AIObjects.MessageData>();

        /// <summary>The messages of the running chat, sent with each request (null before a chat starts).</summary>
        public List<AIObjects.MessageData> aIChat;

        /// <summary>The server's id of the running chat thread.</summary>
        public string aIThreadID;

        /// <summary>Files the user attached to the chat: String1 the path, String2 its kind (CSV, Excel, Image, PDF).</summary>
        public ObservableCollection<StringStringObj> AttachedFilePaths { get; } = new ObservableCollection<StringStringObj>();

        /// <summary>The lines the MCP tooltip shows while commands run (at most 12).</summary>
        public ObservableCollection<string> AiToolTip { get; } = new ObservableCollection<string>();

        public CancellationTokenSource activeAIChats;
        public CancellationTokenSource clearChats;

        /// <summary>The AI service's instructions and tools, fetched once.</summary>
        public AiDataTransferModels.AiServiceMetadata aiServiceMetadata;

        /// <summary>The paired MCP clients, by their process id: the session key and the process's start time.</summary>
        public ConcurrentDictionary<int, (string sessionKey, DateTime sessionStartTime)> mcpSessions = new ConcurrentDictionary<int, (string sessionKey, DateTime sessionStartTime)>();

        /// <summary>The cloud relay's cancellation while it is connected, and when it last heard from the relay.</summary>
        public CancellationTokenSource cloudMcpCts;
        public DateTime? cloudMcpTime;

        public bool IsCloudMcpConnected => cloudMcpCts != null && !cloudMcpCts.IsCancellationRequested;

        private string cloudKey;
        /// <summary>The key the cloud relay gave this session.</summary>
        public string CloudKey { get => cloudKey; set { cloudKey = value; NotifyPropertyChanged(); NotifyPropertyChanged(nameof(IsCloudMcpConnected)); } }

        /// <summary>The sales data import template the AI is building, kept between its steps.</summary>
        public SalesDataInterfaceObj aiSalesDataImport;
    }
}
