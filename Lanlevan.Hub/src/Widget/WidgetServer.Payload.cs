using System;
using System.Buffers;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Lanlevan.Core.Voting;
using Lanlevan.Hub.Platforms;
using Lanlevan.Hub.Services;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;
using Lanlevan.Hub.Watchers;

namespace Lanlevan.Hub.Widget
{
    public sealed partial class WidgetServer : IAsyncDisposable
    {
        // Everything host-rendered the widget draws, in one message.
        private sealed partial record WidgetPayload(
            string Language,
            PollState State,
            IReadOnlyList<StatusTarget> Targets,
            StylesState Styles,
            DockState Dock,
            IReadOnlyDictionary<string, PackState> Packs,
            IReadOnlyList<PackControl> Controls,
            IReadOnlyList<DockPrompt> Prompts,
            IReadOnlyList<WatcherPanel> Panels,
            string Build);
    }
}
