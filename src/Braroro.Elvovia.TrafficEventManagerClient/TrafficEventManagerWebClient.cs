/*
 * Wraps a remote traffic-event service behind one lazily created, process-wide object whose
 * operations each send a JSON POST and return the deserialized reply. GetInstance must run first:
 * it stores the OAuth object and settings and builds the HTTP client once, under a static lock.
 * Until then every operation throws a NullReferenceException on the missing settings. Each
 * operation looks up its endpoint in the configured endpoint map and packs its arguments into an
 * anonymous object for a shared private helper, which adds a token parameter when authentication
 * is on and then sends the request.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using TrafficEventManagerClient.Dto;

namespace Braroro.Elvovia.TrafficEventManagerClient
{
    public class TrafficEventManagerWebClient
    {
        /// <summary>
        /// These three fields stay null until Init runs, and after that they are never reassigned.
        /// </summary>
        private HttpClient _client;
		private OAuthTrafficEventManager _oauthTem;
        private TrafficEventManagerClientConfig _clientConfig;
        /// <summary>
        /// Once set to true it is never reset, so the object cannot be reconfigured for the rest of
        /// the process.
        /// </summary>
        public bool IsInitialized { get; private set; }
        /// <summary>
        /// Static, so it guards Init across every caller; with a single instance that amounts to a
        /// per-object lock.
        /// </summary>
        private static readonly object lockObj = new object();
        /// <summary>
        /// Lazy&lt;T&gt; built this way defaults to thread-safe execution and publication, so
        /// concurrent first reads still run the private constructor only once.
        /// </summary>
        private static readonly Lazy<TrafficEventManagerWebClient> lazy = new Lazy<TrafficEventManagerWebClient>(() => new TrafficEventManagerWebClient());
        /// <summary>
        /// Returns the shared object without initializing it; calling an operation through this
        /// before GetInstance fails on the null _clientConfig.
        /// </summary>
        public static TrafficEventManagerWebClient Instance { get => lazy.Value; }

        private TrafficEventManagerWebClient()
        {
        }

        /// <summary>
        /// The flag is checked only inside the lock, so every call pays for the lock, and later
        /// calls return without effect. For example, a first call with base URI A and a second with
        /// base URI B leave the client on A.
        /// </summary>
        private void Init(OAuthTrafficEventManager oauthTem, TrafficEventManagerClientConfig clientConfig)
        {
            lock (lockObj)
            {
                if (!IsInitialized)
                {
                    _oauthTem = oauthTem;
                    _clientConfig = clientConfig;
                    // The certificate bypass flag is read from the OAuth object here, into this
                    // client's own handler.
                    _client = HttpClientFactory.Get(clientConfig.BaseUri, oauthTem.BypassCertificateValidation);
                    IsInitialized = true;
                }
            }
        }

        /// <summary>
        /// Every call returns the same object, whatever arguments it is given; only the first
        /// call's arguments take effect.
        /// </summary>
        public static TrafficEventManagerWebClient GetInstance(OAuthTrafficEventManager oauthTem, TrafficEventManagerClientConfig clientConfig)
        {
            Instance.Init(oauthTem, clientConfig);
            return Instance;
        }

        /// <summary>
        /// nameof makes the method name the lookup key, so renaming the method changes which
        /// endpoint entry is used. Anonymous-object properties take the variable names, so renaming
        /// a parameter renames the body field.
        /// </summary>
        public bool Discard(string eventCode)
        {
            return PostAsJsonWithJsonResponse<bool>(_clientConfig.Endpoints.GetValueOrKey(nameof(Discard)), null, new { eventCode });
        }

        /// <summary>
        /// When parameters is not null the caller's dictionary is modified in place. Dictionary.Add
        /// throws ArgumentException if it already holds a "token" key. Every caller in this class
        /// passes null, so each request gets a fresh dictionary.
        /// </summary>
        private T PostAsJsonWithJsonResponse<T>(string baseUri,
            Dictionary<string, string> parameters,
            object value,
            JsonSerializerSettings settings = null,
            CancellationToken cancellationToken = default)
        {
            if (parameters == null)
                parameters = new Dictionary<string, string>();

            // The token is fetched again for each request rather than kept on this object.
            if (_oauthTem.IsAuthEnabled)
                parameters.Add("token", _oauthTem.ExecuteGetAccessToken(false).Token);
            // The bypass flag is read from the OAuth object again here, the same source Init used
            // when building the handler.
            return _client.PostAsJsonWithJsonResponse<T>(baseUri, _oauthTem.BypassCertificateValidation, parameters, value, settings, cancellationToken);
        }

        public bool Merge(string eventCode, string eventMerge)
        {
            return PostAsJsonWithJsonResponse<bool>(_clientConfig.Endpoints.GetValueOrKey(nameof(Merge)), null, new { eventCode, eventMerge });
        }

        public bool DiscardMergeEvent(string eventCode)
        {
            return PostAsJsonWithJsonResponse<bool>(_clientConfig.Endpoints.GetValueOrKey(nameof(DiscardMergeEvent)), null, new { eventCode });
        }

        public bool TerminateEventOverview(int eventInstanceId, string eventCode)
        {
            return PostAsJsonWithJsonResponse<bool>(_clientConfig.Endpoints.GetValueOrKey(nameof(TerminateEventOverview)), null, new { eventCode, eventInstanceId });
        }

        public bool Terminate(string eventCode, char status, int archived)
        {
            // Newtonsoft.Json writes a char as a one-character string, so status goes out as text,
            // not as a number.
            return PostAsJsonWithJsonResponse<bool>(_clientConfig.Endpoints.GetValueOrKey(nameof(Terminate)), null, new { eventCode, status, archived });
        }

        public bool RollBackMerge(string eventCode)
        {
            return PostAsJsonWithJsonResponse<bool>(_clientConfig.Endpoints.GetValueOrKey(nameof(RollBackMerge)), null, new { eventCode });
        }

        /// <summary>
        /// The body is identical to UpdateParametersInstance; the two differ only in the endpoint
        /// key.
        /// </summary>
        public bool CreateParametersInstance(int evtInstanceId, int lightVehicles, int heavyVehicles, int trafficFlow, int weather, int fatalities, int personInjured, int damageToMotorway, int spillageOnMotorway, string lanesBitmask, int roundabout, int offRamp, int onRamp, int serviceRoad, int shoulder, int bridge, bool isUntrusted, int? roadTypeId)
        {
            return PostAsJsonWithJsonResponse<bool>(_clientConfig.Endpoints.GetValueOrKey(nameof(CreateParametersInstance)), null, new
            {
                evtInstanceId,
                lightVehicles,
                heavyVehicles,
                trafficFlow,
                weather,
                fatalities,
                personInjured,
                damageToMotorway,
                spillageOnMotorway,
                lanesBitmask,
                roundabout,
                offRamp,
                onRamp,
                serviceRoad,
                shoulder,
                bridge,
                isUntrusted,
                roadTypeId
            });
        }

        /// <summary>
        /// Same eighteen fields as CreateParametersInstance, sent to the UpdateParametersInstance
        /// endpoint entry.
        /// </summary>
        public bool UpdateParametersInstance(int evtInstanceId, int lightVehicles, int heavyVehicles, int trafficFlow, int weather, int fatalities, int personInjured, int damageToMotorway, int spillageOnMotorway, string lanesBitmask, int roundabout, int offRamp, int onRamp, int serviceRoad, int shoulder, int bridge, bool isUntrusted, int? roadTypeId)
        {
            return PostAsJsonWithJsonResponse<bool>(_clientConfig.Endpoints.GetValueOrKey(nameof(UpdateParametersInstance)), null, new
            {
                evtInstanceId,
                lightVehicles,
                heavyVehicles,
                trafficFlow,
                weather,
                fatalities,
                personInjured,
                damageToMotorway,
                spillageOnMotorway,
                lanesBitmask,
                roundabout,
                offRamp,
                onRamp,
                serviceRoad,
                shoulder,
                bridge,
                isUntrusted,
                roadTypeId
            });
        }        
        
        /// <summary>
        /// The parameter is spelled InputTime, so the body field is "InputTime" while the other
        /// fields start in lower case.
        /// </summary>
        public bool CreateEvent(string eventCode, DateTime InputTime, int archived, bool isUntrusted)
        {
            return PostAsJsonWithJsonResponse<bool>(_clientConfig.Endpoints.GetValueOrKey(nameof(CreateEvent)), null,
                 new { eventCode, InputTime, archived, isUntrusted });
        }

        public bool UpdateAssigneeEventOverview(int eventInstanceId, string eventCode, int eventAssigneeId)
        {
            return PostAsJsonWithJsonResponse<bool>(_clientConfig.Endpoints.GetValueOrKey(nameof(UpdateAssigneeEventOverview)),
                null, new { eventInstanceId, eventCode, eventAssigneeId });
        }

        /// <summary>
        /// locationType is a plain int, so a LocationType value needs a cast, for example
        /// (int)LocationType.Geometry gives 2. The reply is deserialized into
        /// InstanceCreationResultDto, and the body carries every parameter under its own name.
        /// </summary>
        public InstanceCreationResultDto CreateEventInstance(string eventCode, int situationId, char status, int archived, int creatorUserId, int valid, int validatorUserId, DateTime? validFrom, DateTime? validTo, int eventTypeId, int eventSubtypeId, DateTime? updateTime, DateTime? startTime, DateTime? stopTime, int visible, int simulated, int predicted, int priority, int severity, string supplierCode, string source, string streetName, int locationType, float x, float y, string srs, string notes, int onBothDir, int published, string details, string linkedeventcode, string attributes, string attachments, string AttachmentsTempDir, string eventTitle, int eventThirdPartyAgencyId, int? eventAssigneeId, int? eventImpactId, bool isUntrusted, DateTime? plannedStopTime, string wktGeometry, List<EventDtoArcs> arcs)
        {
            return PostAsJsonWithJsonResponse<InstanceCreationResultDto>(_clientConfig.Endpoints.GetValueOrKey(nameof(CreateEventInstance)), null, new
            {
                eventCode,
                situationId,
                status,
                archived,
                creatorUserId,
                valid,
                validatorUserId,
                validFrom,
                validTo,
                eventTypeId,
                eventSubtypeId,
                updateTime,
                startTime,
                stopTime,
                visible,
                simulated,
                predicted,
                priority,
                severity,
                supplierCode,
                source,
                streetName,
                locationType,
                x,
                y,
                srs,
                notes,
                wktGeometry,
                onBothDir,
                published,
                details,
                linkedeventcode,
                attributes,
                attachments,
                AttachmentsTempDir,
                eventTitle,
                eventThirdPartyAgencyId,
                eventAssigneeId,
                eventImpactId,
                isUntrusted,
                plannedStopTime,
                arcs
            });
        }        
        
        /// <summary>
        /// Takes the same arguments as CreateEventInstance except linkedeventcode, so an update
        /// sends no linked-event field.
        /// </summary>
        public InstanceCreationResultDto Update(string eventCode, int situationId, char status, int archived, int creatorUserId, int valid, int validatorUserId, DateTime? validFrom, DateTime? validTo, int eventTypeId, int eventSubtypeId, DateTime? updateTime, DateTime? startTime, DateTime? stopTime, int visible, int simulated, int predicted, int priority, int severity, string supplierCode, string source, string streetName, int locationType, float x, float y, string srs, string notes, int onBothDir, int published, string details, string attributes, string attachments, string AttachmentsTempDir, string eventTitle, int eventThirdPartyAgencyId, int? eventAssigneeId, int? eventImpactId, bool isUntrusted, DateTime? plannedStopTime, string wktGeometry, List<EventDtoArcs> arcs)
        {
            return PostAsJsonWithJsonResponse<InstanceCreationResultDto>(_clientConfig.Endpoints.GetValueOrKey(nameof(Update)), null, new
            {
                eventCode,
                situationId,
                status,
                archived,
                creatorUserId,
                valid,
                validatorUserId,
                validFrom,
                validTo,
                eventTypeId,
                eventSubtypeId,
                updateTime,
                startTime,
                stopTime,
                visible,
                simulated,
                predicted,
                priority,
                severity,
                supplierCode,
                source,
                streetName,
                locationType,
                x,
                y,
                srs,
                notes,
                onBothDir,
                published,
                details,
                attributes,
                attachments,
                AttachmentsTempDir,
                eventTitle,
                eventThirdPartyAgencyId,
                eventAssigneeId,
                eventImpactId,
                isUntrusted,
                plannedStopTime,
                wktGeometry,
                arcs
            });
        }

        /// <summary>
        /// startTime is passed as a string, while evtStopTime is a nullable DateTime; both go into
        /// the body as given, and the reply is read as an int.
        /// </summary>
        public int EvtScenarioCreateEvtInstance(EventModelDto eventModel, string startTime, DateTime? evtStopTime, string newEventCode, string scenarioName)
        {
            return PostAsJsonWithJsonResponse<int>(_clientConfig.Endpoints.GetValueOrKey(nameof(EvtScenarioCreateEvtInstance)), null, new {
                eventModel,
                startTime,
                evtStopTime,
                newEventCode,
                scenarioName
            });
        }

        public bool TerminateOrCloseEvent(string eventCode, bool isTerminated)
        {
            return PostAsJsonWithJsonResponse<bool>(_clientConfig.Endpoints.GetValueOrKey(nameof(TerminateOrCloseEvent)), null, new { eventCode, isTerminated });
        }

        public EvtScenarioCreateEvtResultDto EvtScenarioCreateEvt()
        {
            // new {} serializes to an empty JSON object, so the request still carries a body.
            return PostAsJsonWithJsonResponse<EvtScenarioCreateEvtResultDto>(_clientConfig.Endpoints.GetValueOrKey(nameof(EvtScenarioCreateEvt)), null, new {});
        }

        public bool NotifyUpdates(NotifyUpdatesRequestDto req)
        {
            // The request object is the whole body and is not wrapped, so its own property names
            // become the top-level fields.
            return PostAsJsonWithJsonResponse<bool>(_clientConfig.Endpoints.GetValueOrKey(nameof(NotifyUpdates)), null, req);
        }

        public bool EvtScenarioArchiveOldEvtInstance(int? oldEventInstance)
        {
            return PostAsJsonWithJsonResponse<bool>(_clientConfig.Endpoints.GetValueOrKey(nameof(EvtScenarioArchiveOldEvtInstance)), null, new { oldEventInstance });
        }

        public ResultDto<EventInstancesDto> GetEventInstances(EvtQuery evtQuery)
        {
            // The endpoint key is the literal "EventInstances", not nameof, so renaming this
            // method leaves the lookup unchanged.
            return PostAsJsonWithJsonResponse<ResultDto<EventInstancesDto>>(_clientConfig.Endpoints.GetValueOrKey("EventInstances"), null, evtQuery);
        }

        public bool EscalateEvent(string eventCode, string reason, int userId)
        {
            return PostAsJsonWithJsonResponse<bool>(_clientConfig.Endpoints.GetValueOrKey(nameof(EscalateEvent)), null, new { eventCode, reason, userId });
        }

        public bool Export(string eventCode, int userId)
        {
            return PostAsJsonWithJsonResponse<bool>(_clientConfig.Endpoints.GetValueOrKey(nameof(Export)), null, new { eventCode, userId });
        }
    }
}
