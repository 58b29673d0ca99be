/*
 * Checks which named pipes of the product's processes a test user can open. Process runs an
 * external scanner program, turns each output line that ends in a net.pipe entry into a process
 * name and decoded address, and keeps only pipes whose process name contains one of the product
 * names. Pipes whose address contains any of the fragments listed as unsecure must accept a
 * connection, and all the rest must refuse one. The first pipe that breaks this rule, or an
 * unsecure fragment that matches no pipe, ends the check with an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using Enterprise.Common.ExtensionAlgorithms;
using Enterprise.Common.ProcessUtils;
using Enterprise.Common.Services.Wcf;

namespace Enterprise.Automation
{
	public abstract class CheckNamedPipesFromUserCommandBase : CommandBase
	{
	    /// <summary>
	    /// Pairs one pipe address with the name of the process hosting it, both taken from one line
	    /// of scanner output.
	    /// </summary>
	    private sealed class ProcessNamedPipe
	    {
            public ProcessNamedPipe(string processName, string pipeAddress)
            {
                ProcessName = processName;
                PipeAddress = pipeAddress;
            }

            public string ProcessName { get; }

	        public string PipeAddress { get; }
        }

		/// <summary>
		/// Fragments matched case-insensitively as substrings of the process name; a pipe is
		/// checked only if its process name contains at least one of them.
		/// </summary>
		private readonly string[] _productProcessNames;
		/// <summary>
		/// Case-insensitive fragments of pipe addresses that mark a pipe as open to the test user;
		/// each fragment must match at least one product pipe.
		/// </summary>
		private readonly string[] _unsecurePipesAddressesParts;

		protected CheckNamedPipesFromUserCommandBase(string[] productProcessNames, string[] unsecurePipesAddressesParts)
		{
			_productProcessNames = productProcessNames;
			_unsecurePipesAddressesParts = unsecurePipesAddressesParts;
		}

		[Parameter(Mandatory = true), ValidateNotNullOrEmpty]
		public string PipesScannerProgram { get; set; }

		[Parameter(Mandatory = true), ValidateNotNullOrEmpty]
		public string PipesScannerProgramArguments { get; set; }

		protected override void Process()
		{
			// GetSystemNamedPipes is lazy, so ToArray runs the scanner and decodes its output
			// exactly once here.
			var namedPipes = GetSystemNamedPipes(PipesScannerProgram, PipesScannerProgramArguments).ToArray();
			var processPipes = namedPipes
			    .Where(pipe => _productProcessNames.Any(processName => pipe.ProcessName.ToLower().Contains(processName.ToLower())))
			    .ToArray();

            // The unsecure set is checked first; because GetUnsecurePipes is an iterator, a
            // fragment with no matching pipe throws during this enumeration, after pipes for
            // earlier fragments have already been tested.
            CheckPipes(GetUnsecurePipes(processPipes), true);
            CheckPipes(GetSecurePipes(processPipes), false);
		}

		/// <summary>
		/// Virtual so a derived command can test the connection another way. Connect waits up to
		/// 60000 ms, and the stream is disposed as soon as the connection is made.
		/// </summary>
		protected virtual void TryConnectToPipe(string pipeName)
		{
			using (var stream = NamedPipeUtils.OpenNamedPipeClientStream(pipeName))
			{
				stream.Connect((int)TimeSpan.FromMinutes(1).TotalMilliseconds);
			}
		}

		private IEnumerable<ProcessNamedPipe> GetUnsecurePipes(ProcessNamedPipe[] processPipes)
		{
			foreach (var unsecurePipeAddressPart in _unsecurePipesAddressesParts)
			{
				var suitableProcessPipes = processPipes.Where(processPipe => processPipe.PipeAddress.ToLower().Contains(unsecurePipeAddressPart.ToLower()))
					.ToArray();
				if (!suitableProcessPipes.Any())
				{
					throw new Exception("There is no pipe with address containing " + unsecurePipeAddressPart + ".");
				}

				foreach (var suitableProcessPipe in suitableProcessPipes)
				{
					yield return suitableProcessPipe;
				}
			}
		}

		private IEnumerable<ProcessNamedPipe> GetSecurePipes(ProcessNamedPipe[] processPipes)
		{
			// Except compares pipes by address and process name, ignoring case, and returns each
			// remaining pipe only once. It enumerates GetUnsecurePipes again, so the same no-match
			// check runs a second time.
			return processPipes.Except(GetUnsecurePipes(processPipes),
				ComparersExtentions.ToDictionaryHostileEqualityComparer<ProcessNamedPipe>((x, y) =>
					x.PipeAddress.EqualsIgnoreCase(y.PipeAddress) && x.ProcessName.EqualsIgnoreCase(y.ProcessName)));
		}

        private void CheckPipes(
			IEnumerable<ProcessNamedPipe> processPipes,
			bool shouldBeAvailable)
		{
			foreach (var processPipe in processPipes)
			{
			    // Stops at the first pipe whose state differs from the expected one and reports
			    // whether it should have been available.
			    if (IsPipeAvailable(processPipe.PipeAddress) != shouldBeAvailable)
				{
					throw new Exception("Pipe " + processPipe.PipeAddress + " hosted by process " + processPipe.ProcessName + " " +
										string.Format("should be available: {0} for test user.", shouldBeAvailable));
				}
			}
		}

		/// <summary>
		/// Only an access denial or a TargetInvocationException counts as unavailable; any other
		/// exception, such as a timeout from Connect or a malformed address given to Uri,
		/// propagates to the caller.
		/// </summary>
		private bool IsPipeAvailable(string pipeAddress)
		{
			try
			{
				var pipeName = NamedPipeUtils.ResolveServiceUrlToPipeName(new Uri(pipeAddress));
				TryConnectToPipe(pipeName);
			}
			catch (Exception e) when (e is UnauthorizedAccessException || e is TargetInvocationException)
			{
				return false;
			}
			return true;
		}

		private static IEnumerable<ProcessNamedPipe> GetSystemNamedPipes(string pathToPipesScannerProcess, string argumentsLine)
		{
			var executionResult = ProcessUtils.ExecuteConsoleProcess(pathToPipesScannerProcess, argumentsLine);

			// Lines are split on the current platform's newline sequence only, so output that uses
			// other line endings stays in one piece.
			var resultLines = executionResult.Output.Split(new[] { Environment.NewLine }, StringSplitOptions.None);

			var netPipesLines = FilterNetPipesInformation(resultLines);

			return netPipesLines.Select(CreateProcessNamedPipe);
		}

	    private static ProcessNamedPipe CreateProcessNamedPipe(string namedPipeInformation)
	    {
	        // Split with no arguments splits on whitespace; the first word is taken as the process
	        // name and the last as the encoded address.
	        var words = namedPipeInformation.Split();
	        return new ProcessNamedPipe(words.First(), DecodePipeAddress(words.Last()));
	    }

	    private static IEnumerable<string> FilterNetPipesInformation(IEnumerable<string> resultLines)
		{
			const string netPipeName = "net.pipe";
			// An empty line has an empty last word, so it never passes this filter.
			return resultLines.Where(line => line.Split().Last().Contains(netPipeName));
		}

		private static string DecodePipeAddress(string pipeInfo)
		{
			// Removes the prefix, decodes the rest from Base64 as UTF-8, then turns the "+" host
			// into localhost, in that order.
			return ResolveWildcard(Base64ToUtf8(GetPipeNamePart(pipeInfo)));
		}

		private static string GetPipeNamePart(string pipeInfo)
		{
			// Keeps the text after the last "net.pipe:E"; if that marker is absent the whole word
			// is returned unchanged and must itself be Base64.
			return pipeInfo.Split(new[] { "net.pipe:E" }, StringSplitOptions.None).Last();
		}

		private static string ResolveWildcard(string pipeAddress)
		{
			// Replaces every "+" in the address, not only the one in the host position.
			return pipeAddress.Replace("+", "localhost");
		}

		private static string Base64ToUtf8(string base64Text)
		{
			var base64Bytes = Convert.FromBase64String(base64Text);
			return System.Text.Encoding.UTF8.GetString(base64Bytes);
		}
	}
}
