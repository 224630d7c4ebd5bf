/*
 * Holds every fixed string the commission board shows: the panel title and labels, the five
 * category names, the five status names, button captions, section headings, reputation labels and
 * the result messages for each action outcome. The constructor runs every value through Require,
 * so an instance can never hold a null, empty or whitespace-only string, and a bad value fails
 * when it is built rather than when it is drawn. The last five messages have English defaults, so
 * callers that omit them still get usable text. DefaultEnglish and DefaultVietnamese build
 * complete sets with named arguments. Each read of either property constructs and validates a new
 * instance.
 */
using System;

namespace IxdeZa.UI
{
    /// <summary>
    /// Structural commission text.
    /// </summary>
    public sealed class IxdeZaCommissionBoardLabels
    {
        /// <summary>
        /// Every parameter is required text. The five trailing optional parameters default to the
        /// same English strings that DefaultEnglish passes explicitly, so an English caller may
        /// omit them without changing any output.
        /// </summary>
        public IxdeZaCommissionBoardLabels(
            string panelTitle,
            string cycleLabel,
            string quotaLabel,
            string categoryCombat,
            string categoryGathering,
            string categoryCrafting,
            string categoryDelivery,
            string categoryCivic,
            string statusAvailable,
            string statusAccepted,
            string statusCompleted,
            string statusExpired,
            string statusAbandoned,
            string acceptButton,
            string turnInButton,
            string abandonButton,
            string closeButton,
            string objectivesHeading,
            string rewardsHeading,
            string reputationRequiredLabel,
            string yourReputationLabel,
            string successAcceptMessage,
            string successCompleteMessage,
            string successAbandonMessage,
            string quotaExceededMessage,
            string reputationTooLowMessage,
            string slotUnavailableMessage,
            string objectivesIncompleteMessage,
            string defaultErrorMessage,
            string pendingMessage = "Saving. Please retry when finished.",
            string notReadyMessage = "World not ready. Please retry.",
            string inventoryFullMessage = "Make room for the full reward, then try again.",
            string invalidRewardMessage = "Reward content is unavailable. The commission has been kept.",
            string rewardOverflowMessage = "The reward exceeds a balance or revision limit. Nothing was granted.")
        {
            // Assignments go in parameter order, so the first blank value is the one reported. The
            // exception names the parameter, which makes the faulty string easy to find in a
            // localisation table.
            PanelTitle = Require(panelTitle, nameof(panelTitle));
            CycleLabel = Require(cycleLabel, nameof(cycleLabel));
            QuotaLabel = Require(quotaLabel, nameof(quotaLabel));
            CategoryCombat = Require(categoryCombat, nameof(categoryCombat));
            CategoryGathering = Require(categoryGathering, nameof(categoryGathering));
            CategoryCrafting = Require(categoryCrafting, nameof(categoryCrafting));
            CategoryDelivery = Require(categoryDelivery, nameof(categoryDelivery));
            CategoryCivic = Require(categoryCivic, nameof(categoryCivic));
            StatusAvailable = Require(statusAvailable, nameof(statusAvailable));
            StatusAccepted = Require(statusAccepted, nameof(statusAccepted));
            StatusCompleted = Require(statusCompleted, nameof(statusCompleted));
            StatusExpired = Require(statusExpired, nameof(statusExpired));
            StatusAbandoned = Require(statusAbandoned, nameof(statusAbandoned));
            AcceptButton = Require(acceptButton, nameof(acceptButton));
            TurnInButton = Require(turnInButton, nameof(turnInButton));
            AbandonButton = Require(abandonButton, nameof(abandonButton));
            CloseButton = Require(closeButton, nameof(closeButton));
            ObjectivesHeading = Require(objectivesHeading, nameof(objectivesHeading));
            RewardsHeading = Require(rewardsHeading, nameof(rewardsHeading));
            ReputationRequiredLabel = Require(reputationRequiredLabel, nameof(reputationRequiredLabel));
            YourReputationLabel = Require(yourReputationLabel, nameof(yourReputationLabel));
            SuccessAcceptMessage = Require(successAcceptMessage, nameof(successAcceptMessage));
            SuccessCompleteMessage = Require(successCompleteMessage, nameof(successCompleteMessage));
            SuccessAbandonMessage = Require(successAbandonMessage, nameof(successAbandonMessage));
            QuotaExceededMessage = Require(quotaExceededMessage, nameof(quotaExceededMessage));
            ReputationTooLowMessage = Require(reputationTooLowMessage, nameof(reputationTooLowMessage));
            SlotUnavailableMessage = Require(slotUnavailableMessage, nameof(slotUnavailableMessage));
            // Split only for width. It uses the same Require check as the other strings.
            ObjectivesIncompleteMessage = Require(
                objectivesIncompleteMessage,
                nameof(objectivesIncompleteMessage));
            DefaultErrorMessage = Require(defaultErrorMessage, nameof(defaultErrorMessage));
            // The optional messages go through Require as well, so passing a blank string
            // explicitly throws instead of falling back to the default.
            PendingMessage = Require(pendingMessage, nameof(pendingMessage));
            NotReadyMessage = Require(notReadyMessage, nameof(notReadyMessage));
            InventoryFullMessage = Require(inventoryFullMessage, nameof(inventoryFullMessage));
            InvalidRewardMessage = Require(invalidRewardMessage, nameof(invalidRewardMessage));
            RewardOverflowMessage = Require(rewardOverflowMessage, nameof(rewardOverflowMessage));
        }

        /// <summary>
        /// All properties are get-only and set once in the constructor, so an instance is immutable
        /// and may be shared between panels.
        /// </summary>
        public string PanelTitle { get; }
        public string CycleLabel { get; }
        public string QuotaLabel { get; }
        /// <summary>
        /// One label per commission category. Any mapping from a category value to one of these
        /// strings lives outside this class.
        /// </summary>
        public string CategoryCombat { get; }
        public string CategoryGathering { get; }
        public string CategoryCrafting { get; }
        public string CategoryDelivery { get; }
        public string CategoryCivic { get; }
        /// <summary>
        /// Status captions for each commission state in the list and in the detail view.
        /// </summary>
        public string StatusAvailable { get; }
        public string StatusAccepted { get; }
        public string StatusCompleted { get; }
        public string StatusExpired { get; }
        public string StatusAbandoned { get; }
        /// <summary>
        /// Captions for the four panel actions.
        /// </summary>
        public string AcceptButton { get; }
        public string TurnInButton { get; }
        public string AbandonButton { get; }
        public string CloseButton { get; }
        public string ObjectivesHeading { get; }
        public string RewardsHeading { get; }
        public string ReputationRequiredLabel { get; }
        public string YourReputationLabel { get; }
        /// <summary>
        /// Result messages for accept, turn-in and abandon, followed by the specific failures and
        /// the generic fallback in DefaultErrorMessage.
        /// </summary>
        public string SuccessAcceptMessage { get; }
        public string SuccessCompleteMessage { get; }
        public string SuccessAbandonMessage { get; }
        public string QuotaExceededMessage { get; }
        public string ReputationTooLowMessage { get; }
        public string SlotUnavailableMessage { get; }
        public string ObjectivesIncompleteMessage { get; }
        public string DefaultErrorMessage { get; }
        /// <summary>
        /// The last five messages cover a pending save, a world that is not ready, a full
        /// inventory, unavailable reward content and a reward overflow. These are the outcomes the
        /// optional parameters default for.
        /// </summary>
        public string PendingMessage { get; }
        public string NotReadyMessage { get; }
        public string InventoryFullMessage { get; }
        public string InvalidRewardMessage { get; }
        public string RewardOverflowMessage { get; }

        /// <summary>
        /// String.IsNullOrWhiteSpace treats null, the empty string and whitespace-only text alike.
        /// The value is returned unchanged, without trimming.
        /// </summary>
        static string Require(string value, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("A structural label cannot be empty.", parameterName);
            return value;
        }

        /// <summary>
        /// An expression-bodied property, so every read allocates and validates a new instance.
        /// Callers that read it often can keep one copy, since the object never changes.
        /// </summary>
        public static IxdeZaCommissionBoardLabels DefaultEnglish => new IxdeZaCommissionBoardLabels(
            panelTitle: "Commission Board",
            cycleLabel: "Cycle",
            quotaLabel: "Active Quota",
            categoryCombat: "Combat",
            categoryGathering: "Gathering",
            categoryCrafting: "Crafting",
            categoryDelivery: "Delivery",
            categoryCivic: "Civic",
            statusAvailable: "Available",
            statusAccepted: "In Progress",
            statusCompleted: "Completed",
            statusExpired: "Expired",
            statusAbandoned: "Abandoned",
            acceptButton: "Accept",
            turnInButton: "Turn In",
            abandonButton: "Abandon",
            closeButton: "Close",
            objectivesHeading: "Objectives",
            rewardsHeading: "Rewards",
            reputationRequiredLabel: "Req. Reputation",
            yourReputationLabel: "Your Rep",
            successAcceptMessage: "Commission accepted.",
            successCompleteMessage: "Commission completed! Rewards granted.",
            successAbandonMessage: "Commission abandoned.",
            quotaExceededMessage: "Active commission quota exceeded.",
            reputationTooLowMessage: "Reputation too low for this commission.",
            slotUnavailableMessage: "This commission is no longer available.",
            objectivesIncompleteMessage: "Objectives are not yet complete.",
            defaultErrorMessage: "Action could not be completed.",
            pendingMessage: "Saving. Please retry when finished.",
            notReadyMessage: "World not ready. Please retry.",
            inventoryFullMessage: "Make room for the full reward, then try again.",
            invalidRewardMessage: "Reward content is unavailable. The commission has been kept.",
            rewardOverflowMessage: "The reward exceeds a balance or revision limit. Nothing was granted.");

        /// <summary>
        /// Supplies all parameters, including the five optional ones, so none of the English
        /// defaults appear in this set. Like DefaultEnglish, it builds a new instance on every
        /// read.
        /// </summary>
        public static IxdeZaCommissionBoardLabels DefaultVietnamese => new IxdeZaCommissionBoardLabels(
            panelTitle: "Bảng Ủy Thác",
            cycleLabel: "Chu kỳ",
            quotaLabel: "Hạn ngạch",
            categoryCombat: "Chiến đấu",
            categoryGathering: "Thu thập",
            categoryCrafting: "Chế tạo",
            categoryDelivery: "Giao hàng",
            categoryCivic: "Dân sự",
            statusAvailable: "Có thể nhận",
            statusAccepted: "Đang thực hiện",
            statusCompleted: "Đã xong",
            statusExpired: "Hết hạn",
            statusAbandoned: "Đã hủy",
            acceptButton: "Nhận",
            turnInButton: "Nộp thưởng",
            abandonButton: "Hủy",
            closeButton: "Đóng",
            objectivesHeading: "Mục tiêu",
            rewardsHeading: "Phần thưởng",
            reputationRequiredLabel: "Danh vọng yêu cầu",
            yourReputationLabel: "Danh vọng của bạn",
            successAcceptMessage: "Đã nhận ủy thác.",
            successCompleteMessage: "Hoàn thành ủy thác! Đã nhận thưởng.",
            successAbandonMessage: "Đã hủy ủy thác.",
            quotaExceededMessage: "Đã đạt giới hạn số ủy thác tối đa.",
            reputationTooLowMessage: "Chưa đủ điểm danh vọng cho ủy thác này.",
            slotUnavailableMessage: "Ủy thác này không còn khả dụng.",
            objectivesIncompleteMessage: "Chưa hoàn thành toàn bộ mục tiêu.",
            defaultErrorMessage: "Thao tác không thành công.",
            pendingMessage: "Đang lưu. Hãy thử lại sau.",
            notReadyMessage: "Thế giới chưa sẵn sàng.",
            inventoryFullMessage: "Hãy dọn đủ chỗ trong túi để nhận toàn bộ phần thưởng rồi thử lại.",
            invalidRewardMessage: "Nội dung phần thưởng chưa khả dụng. Ủy thác vẫn được giữ nguyên.",
            rewardOverflowMessage: "Phần thưởng vượt giới hạn dữ liệu. Chưa trao thưởng.");
    }
}
