/*
 * Defines the stages an AI-assisted characterization passes through and the contract for starting
 * it, cancelling it and reading its results, with progress reported through stage-update and
 * completion events.
 */
using IronCity.Core;
using System;
using System.Collections.Generic;

namespace Intel.AiAssist
{
    public enum AiAssistStage
    {
        /// <summary>
        /// As the first member, this is the default value of an uninitialized stage.
        /// </summary>
        AiAssistStage_Invalid,
        AiAssistStage_Stress,
        AiAssistStage_Inferencing,
        AiAssistStage_Complete,
        AiAssistStage_UnsupportedPlatform,
        AiAssistStage_Failed,
        AiAssistStage_Cancel
    }

    public interface IAiAssist
    {
        event Action<AiAssistStage> OnAiCharacterizeUpdate;

        event Action<bool> OnAiCharacterizeDone;

        CharacterizationData AiAssistData { get; }

        bool IsAiAssistSupported();

        bool AiAssistCharacterize();

        void AiAssistCancel();

        bool RestorePreAiAssistProfile();

        List<XtuTuningProposal> GetAiAssistValues();
    }
}
