/*
 * Holds the full set of display strings for a regional map panel: panel and section headings,
 * field labels, names for front, escort and boss states, and reservation text. Every constructor
 * argument goes through one validation helper, so a built instance never holds a null, empty or
 * whitespace-only label. Values are set once in the constructor and exposed through get-only
 * properties, so an instance cannot change after creation. Two static properties build complete
 * English and Vietnamese sets by calling the same constructor with named arguments.
 */
using System;

namespace IxdeZa.UI
{
    /// <summary>
    /// Immutable bundle of labels; callers pick one of the built-in sets or pass their own strings,
    /// and either way the same validation applies.
    /// </summary>
    public sealed class IxdeZaRegionalMapLabels
    {
        /// <summary>
        /// Each parameter is checked in the order written, so a call with several blank arguments
        /// throws for the first one only, and no partially filled object is ever returned to the
        /// caller.
        /// </summary>
        public IxdeZaRegionalMapLabels(
            string panelTitle,
            string defaultRegionName,
            string settlementsHeading,
            string frontsHeading,
            string escortHeading,
            string bossHeading,
            string explorationHeading,
            string closeButton,
            string tierLabel,
            string servicesLabel,
            string commoditiesLabel,
            string populationLabel,
            string statusLabel,
            string routeThreatLabel,
            string pressureLabel,
            string escortProgressLabel,
            string escortHealthLabel,
            string bossLifecycleLabel,
            string bossHealthLabel,
            string bossRespawnLabel,
            string reservationLabel,
            string landmarksDiscoveredLabel,
            string statePeaceful,
            string stateTension,
            string stateContested,
            string stateFortified,
            string escortInactive,
            string escortWaiting,
            string escortMoving,
            string escortThreatened,
            string escortRecovering,
            string escortArrived,
            string escortFailed,
            string bossDormant,
            string bossActive,
            string bossDefeated,
            string bossRespawning,
            string unreservedLabel,
            string reservedPartyPrefix)
        {
            // Every assignment passes through Require with nameof of its own parameter, so the
            // exception's ParamName names exactly which label was missing; keeping the value and
            // the name in the same call stops a copied line from reporting the wrong parameter.
            PanelTitle = Require(panelTitle, nameof(panelTitle));
            DefaultRegionName = Require(defaultRegionName, nameof(defaultRegionName));
            SettlementsHeading = Require(settlementsHeading, nameof(settlementsHeading));
            FrontsHeading = Require(frontsHeading, nameof(frontsHeading));
            EscortHeading = Require(escortHeading, nameof(escortHeading));
            BossHeading = Require(bossHeading, nameof(bossHeading));
            ExplorationHeading = Require(explorationHeading, nameof(explorationHeading));
            CloseButton = Require(closeButton, nameof(closeButton));
            TierLabel = Require(tierLabel, nameof(tierLabel));
            ServicesLabel = Require(servicesLabel, nameof(servicesLabel));
            CommoditiesLabel = Require(commoditiesLabel, nameof(commoditiesLabel));
            PopulationLabel = Require(populationLabel, nameof(populationLabel));
            StatusLabel = Require(statusLabel, nameof(statusLabel));
            RouteThreatLabel = Require(routeThreatLabel, nameof(routeThreatLabel));
            PressureLabel = Require(pressureLabel, nameof(pressureLabel));
            EscortProgressLabel = Require(escortProgressLabel, nameof(escortProgressLabel));
            EscortHealthLabel = Require(escortHealthLabel, nameof(escortHealthLabel));
            BossLifecycleLabel = Require(bossLifecycleLabel, nameof(bossLifecycleLabel));
            BossHealthLabel = Require(bossHealthLabel, nameof(bossHealthLabel));
            BossRespawnLabel = Require(bossRespawnLabel, nameof(bossRespawnLabel));
            ReservationLabel = Require(reservationLabel, nameof(reservationLabel));
            LandmarksDiscoveredLabel = Require(landmarksDiscoveredLabel, nameof(landmarksDiscoveredLabel));
            // The four front-state strings are stored separately from the headings; the class does
            // not map any enum to them, so whatever picks among them lives outside this type.
            StatePeaceful = Require(statePeaceful, nameof(statePeaceful));
            StateTension = Require(stateTension, nameof(stateTension));
            StateContested = Require(stateContested, nameof(stateContested));
            StateFortified = Require(stateFortified, nameof(stateFortified));
            // Seven escort-state strings, from no caravan through waiting, moving, threatened and
            // recovering to the two end states of arrived and failed.
            EscortInactive = Require(escortInactive, nameof(escortInactive));
            EscortWaiting = Require(escortWaiting, nameof(escortWaiting));
            EscortMoving = Require(escortMoving, nameof(escortMoving));
            EscortThreatened = Require(escortThreatened, nameof(escortThreatened));
            EscortRecovering = Require(escortRecovering, nameof(escortRecovering));
            EscortArrived = Require(escortArrived, nameof(escortArrived));
            EscortFailed = Require(escortFailed, nameof(escortFailed));
            // Four boss-state strings covering dormant, active, defeated and respawning.
            BossDormant = Require(bossDormant, nameof(bossDormant));
            BossActive = Require(bossActive, nameof(bossActive));
            BossDefeated = Require(bossDefeated, nameof(bossDefeated));
            BossRespawning = Require(bossRespawning, nameof(bossRespawning));
            // UnreservedLabel is a complete phrase, while ReservedPartyPrefix is meant to be
            // followed by further text; both built-in values end in '#'. Require does not trim, so
            // any trailing space given here is kept as written.
            UnreservedLabel = Require(unreservedLabel, nameof(unreservedLabel));
            ReservedPartyPrefix = Require(reservedPartyPrefix, nameof(reservedPartyPrefix));
        }

        /// <summary>
        /// Get-only auto-properties can be assigned only in the constructor, which is what makes
        /// each instance immutable after construction.
        /// </summary>
        public string PanelTitle { get; }
        public string DefaultRegionName { get; }
        public string SettlementsHeading { get; }
        public string FrontsHeading { get; }
        public string EscortHeading { get; }
        public string BossHeading { get; }
        public string ExplorationHeading { get; }
        public string CloseButton { get; }
        public string TierLabel { get; }
        public string ServicesLabel { get; }
        public string CommoditiesLabel { get; }
        public string PopulationLabel { get; }
        public string StatusLabel { get; }
        public string RouteThreatLabel { get; }
        public string PressureLabel { get; }
        public string EscortProgressLabel { get; }
        public string EscortHealthLabel { get; }
        public string BossLifecycleLabel { get; }
        public string BossHealthLabel { get; }
        public string BossRespawnLabel { get; }
        public string ReservationLabel { get; }
        public string LandmarksDiscoveredLabel { get; }
        public string StatePeaceful { get; }
        public string StateTension { get; }
        public string StateContested { get; }
        public string StateFortified { get; }
        public string EscortInactive { get; }
        public string EscortWaiting { get; }
        public string EscortMoving { get; }
        public string EscortThreatened { get; }
        public string EscortRecovering { get; }
        public string EscortArrived { get; }
        public string EscortFailed { get; }
        public string BossDormant { get; }
        public string BossActive { get; }
        public string BossDefeated { get; }
        public string BossRespawning { get; }
        public string UnreservedLabel { get; }
        public string ReservedPartyPrefix { get; }

        /// <summary>
        /// Rejects null, the empty string and strings made only of whitespace such as "   " or a
        /// tab, and otherwise returns the argument unchanged: " Close " passes and keeps its
        /// spaces, since nothing is trimmed.
        /// </summary>
        private static string Require(string value, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                // The message is identical for every label; only the parameterName argument,
                // carried into ArgumentException.ParamName, tells the cases apart.
                throw new ArgumentException("A structural label cannot be empty.", parameterName);
            }

            // Returning the same value lets the constructor validate and assign in a single
            // expression per property.
            return value;
        }

        /// <summary>
        /// Builds a new instance on every read rather than caching one, so two reads give equal
        /// content but different references; comparisons by reference between them are false.
        /// </summary>
        public static IxdeZaRegionalMapLabels DefaultEnglish
        {
            get
            {
                // Named arguments bind by name, so this list stays correct even if its order
                // differs from the parameter list; every literal here is non-blank, so none of the
                // Require checks throws.
                return new IxdeZaRegionalMapLabels(
                    panelTitle: "Regional Map & Fronts",
                    defaultRegionName: "Moonfall Province",
                    settlementsHeading: "Settlements & Services",
                    frontsHeading: "Faction Fronts & Route Risk",
                    escortHeading: "Regional Escort Caravan",
                    bossHeading: "Regional Elite Hunt",
                    explorationHeading: "Landmark Exploration",
                    closeButton: "Close",
                    tierLabel: "Tier",
                    servicesLabel: "Services",
                    commoditiesLabel: "Commodities",
                    populationLabel: "Population",
                    statusLabel: "Status",
                    routeThreatLabel: "Route Threat",
                    pressureLabel: "Front Pressure",
                    escortProgressLabel: "Route Progress",
                    escortHealthLabel: "Caravan Health",
                    bossLifecycleLabel: "Hunt Status",
                    bossHealthLabel: "Boss Health",
                    bossRespawnLabel: "Respawn Timer",
                    reservationLabel: "Party Claim",
                    landmarksDiscoveredLabel: "Landmarks Discovered",
                    statePeaceful: "Peaceful",
                    stateTension: "Tension",
                    stateContested: "Contested",
                    stateFortified: "Fortified",
                    escortInactive: "No Active Caravan",
                    escortWaiting: "Waiting for Escort",
                    escortMoving: "En Route",
                    escortThreatened: "Under Attack!",
                    escortRecovering: "Recovering",
                    escortArrived: "Arrived at Destination",
                    escortFailed: "Caravan Destroyed",
                    bossDormant: "Dormant",
                    bossActive: "Roaming the Wilds",
                    bossDefeated: "Defeated",
                    bossRespawning: "Respawning Soon",
                    unreservedLabel: "Open for Any Party",
                    reservedPartyPrefix: "Reserved by Party #");
            }
        }

        /// <summary>
        /// Same shape as DefaultEnglish, also building a fresh instance per read. The region name
        /// keeps the proper noun Moonfall and only translates the word before it.
        /// </summary>
        public static IxdeZaRegionalMapLabels DefaultVietnamese
        {
            get
            {
                // The strings contain non-ASCII letters with diacritics; Require tests only for
                // whitespace, so these pass exactly like the English set.
                return new IxdeZaRegionalMapLabels(
                    panelTitle: "Bản Đồ Vùng & Mặt Trận",
                    defaultRegionName: "Tỉnh Moonfall",
                    settlementsHeading: "Khu Định Cư & Dịch Vụ",
                    frontsHeading: "Mặt Trận Thế Lực & An Toàn Tuyến Đường",
                    escortHeading: "Đoàn Xe Hộ Tống Liên Vùng",
                    bossHeading: "Săn Quái Tinh Anh Liên Vùng",
                    explorationHeading: "Khám Phá Địa Danh",
                    closeButton: "Đóng",
                    tierLabel: "Cấp bậc",
                    servicesLabel: "Dịch vụ",
                    commoditiesLabel: "Mặt hàng",
                    populationLabel: "Dân số",
                    statusLabel: "Trạng thái",
                    routeThreatLabel: "Mối đe dọa tuyến đường",
                    pressureLabel: "Áp lực mặt trận",
                    escortProgressLabel: "Tiến độ lộ trình",
                    escortHealthLabel: "Độ bền cỗ xe",
                    bossLifecycleLabel: "Tình trạng săn bắt",
                    bossHealthLabel: "Sinh lực Boss",
                    bossRespawnLabel: "Thời gian hồi sinh",
                    reservationLabel: "Chiếm quyền săn",
                    landmarksDiscoveredLabel: "Địa danh đã khám phá",
                    statePeaceful: "Bình yên",
                    stateTension: "Căng thẳng",
                    stateContested: "Tranh chấp",
                    stateFortified: "Cố thủ kiên cố",
                    escortInactive: "Không có đoàn xe",
                    escortWaiting: "Chờ hộ tống",
                    escortMoving: "Đang di chuyển",
                    escortThreatened: "Đang bị tấn công!",
                    escortRecovering: "Đang hồi phục",
                    escortArrived: "Đã tới nơi an toàn",
                    escortFailed: "Đoàn xe bị phá hủy",
                    bossDormant: "Chưa xuất hiện",
                    bossActive: "Đang xuất hiện ngoài tự nhiên",
                    bossDefeated: "Đã bị tiêu diệt",
                    bossRespawning: "Sắp hồi sinh",
                    unreservedLabel: "Tự do cho mọi tổ đội",
                    reservedPartyPrefix: "Dành riêng cho Tổ đội #");
            }
        }
    }
}
