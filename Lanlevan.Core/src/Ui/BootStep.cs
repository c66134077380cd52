using System;
using System.Threading.Tasks;

namespace Lanlevan.Core.Ui;

// One job run behind the launch card, with the caption shown while it runs.
public sealed record BootStep(string Caption, Func<Task> Work);
