/*
 * Counts trace spans by stage. Each span from DiagnosticsReceiverControl that is not a replay adds
 * one to the TraceStageMeterProvider instrument for its stage.
 */
using System;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.Threading.Reactive.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scripts.Statistics
{
	public class TraceStageCountingControl : StrictMonoBehaviour
	{
		private TraceStageMeterProvider _stageMeter;
		private DiagnosticsReceiverControl _receiver;

		private readonly YieldInstruction _waitFiveSeconds = new WaitForSeconds(5f);

		protected override void OnEnable()
		{
			base.OnEnable();
			_stageMeter =  this.GetSingleInstanceComponent<TraceStageMeterProvider>();
			_receiver = this.GetSingleInstanceComponent<DiagnosticsReceiverControl>();
			_receiver.SpanReceived
				.Subscribe(OnSpanReceived)
				.DisposeWith(this);
		}

		private void OnSpanReceived(IF.APM.Dto.Adx.Data.Span message)
		{
			// Replays are skipped so they add nothing to the stage totals.
			if (message.IsReplay())
			{
				return;
			}
			
			try
			{
				// Stages without a case are ignored. Any exception is logged, so one bad span
				// loses only its own count.
				switch (message.GetStage())
				{
					case IF.APM.Dto.Abstractions.OperationStage.Failed:
						_stageMeter.Failed.Add(1);
						break;
					case IF.APM.Dto.Abstractions.OperationStage.Published:
						_stageMeter.Published.Add(1);
						break;
					case IF.APM.Dto.Abstractions.OperationStage.Received:
						_stageMeter.Received.Add(1);
						break;
					case IF.APM.Dto.Abstractions.OperationStage.Processed:
						_stageMeter.Processed.Add(1);
						break;
					case IF.APM.Dto.Abstractions.OperationStage.Lost:
						_stageMeter.Lost.Add(1);
						break;
				}
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}
	}
}
