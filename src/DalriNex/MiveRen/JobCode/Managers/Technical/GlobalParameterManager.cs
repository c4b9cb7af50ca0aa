/*
 * Manages GlobalParameter rows: create, read, value-only set, full update and soft delete, with
 * model validation and a check that each value matches its declared type. Access compares a
 * parameter's MinLevel with the caller's lowest role Level, and a caller may act only when
 * MinLevel is at least that level. A smaller number therefore reaches more parameters, and a user
 * with no role gets uint.MaxValue. Every successful write saves first and then raises a static
 * event; the Operation field tells changes apart. Deletion is refused for codes declared as static
 * Def properties of GlobalParameterCode.
 */
using DalriNex.MiveRen.Context;
using DalriNex.MiveRen.Context.DataDefs;
using DalriNex.MiveRen.Context.Technical;
using DalriNex.MiveRen.Context.Webhooks;
using DalriNex.MiveRen.JobCode.Dependancies.ModelValidator;
using DalriNex.MiveRen.JobCode.Dependancies;
using DalriNex.MiveRen.JobCode.Models.Technical.GlobalParameter;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;

namespace DalriNex.MiveRen.JobCode.Managers.Technical
{
	public class GlobalParameterManager
	{
		protected EvoDbContext _dbContext;
		protected IConfiguration _configuration;
		protected ModelValidator _modelValidator;
		protected GlobalParametersProvider _globalParametersProvider;
		/// <summary>
		/// The events are static and run synchronously after SaveChanges, so a handler exception
		/// reaches the caller after the change is committed. The Modified event carries an
		/// EvoWebhookEventType attribute naming GlobalParameterChange.
		/// </summary>
		public static event EventHandler<GlobalParameterEventArg> GlobalParameterCreatedHandler;
		[EvoWebhookEventType("GlobalParameterChange", typeof(WebhookDTO))]
		public static event EventHandler<GlobalParameterEventArg> GlobalParameterModifiedHandler;
		public static void InvokeGlobalParameterCreated(object sender, GlobalParameterEventArg args) {
			GlobalParameterCreatedHandler?.Invoke(sender, args);
		}
		public static void InvokeGlobalParameterModified(object sender, GlobalParameterEventArg args) {
			GlobalParameterModifiedHandler?.Invoke(sender, args);
		}
		public GlobalParameterManager(EvoDbContext dbContext, IConfiguration configuration, ModelValidator modelValidator, GlobalParametersProvider globalParametersProvider) {
			_dbContext = dbContext;
			_configuration = configuration;
			_modelValidator = modelValidator;
			_globalParametersProvider = globalParametersProvider;
		}

		/// <summary>
		/// Creation checks no role level and does not look for an existing row with the same code.
		/// The value is validated against data.Type before anything is added.
		/// </summary>
		public virtual GlobalParameter CreateGlobalParameter(Create data, long currentUserId) {
			IEnumerable<string> errors = _modelValidator.Validate(data);
            if (errors.Count() > 0)
            {
                throw new JobException(errors, type: JobException.TypeError.MODEL_ERROR);
            }

            if (CheckGlobalParameterValue(data.Type, data.Value))
            {
                GlobalParameter gp = new GlobalParameter
                {
                    Code = data.Code,
                    Value = data.Value,
                    Type = data.Type,
                    Group = data.Group,
                    MinLevel = data.MinLevel
                };
                _dbContext.GlobalParameters.Add(gp);
                _dbContext.SaveChanges(currentUserId);

				InvokeGlobalParameterCreated(this, new GlobalParameterEventArg
                { Instance = gp, TrackedInstance = true, Code = gp.Code, Op = GlobalParameterEventArg.Operation.CREATION }); // For webhooks

				return gp;
            }
            else
            {
                throw new JobException($"Invalid value {data.Value} for type {data.Type}.", JobException.TypeError.MODEL_ERROR);
            }
		}
        /// <summary>
        /// This method takes no user id, so it returns the raw value without the level check that
        /// FetchGlobalParameter applies. Codes match with case-sensitive string Equals.
        /// </summary>
        public virtual string GetGlobalParameterValue(string code)
        {
            GlobalParameter result = _dbContext.GlobalParameters.FirstOrDefault(gp => gp.Code.Equals(code));

            if (result == null)
            {
                throw new JobException($"GlobalParameter {code} not found.", JobException.TypeError.RESSOURCE_NOT_FOUND);
            }

            return result.Value;
        }

        public virtual GlobalParameter FetchGlobalParameter(string code, long currentUserId)
        {
            uint level = GetCurrentUserRoleLevel(currentUserId);
            GlobalParameter result = _dbContext.GlobalParameters.FirstOrDefault(gp => gp.Code.Equals(code));

            if (result == null)
                throw new JobException($"GlobalParameter {code} not found.", JobException.TypeError.RESSOURCE_NOT_FOUND);

            // Example: a caller whose roles have levels 2 and 5 gets level 2. A parameter with
            // MinLevel 1 is denied, while MinLevel 2 or 3 is returned.
            if (result.MinLevel < level)
                throw new JobException("Current user not allowed to fetch this global parameter", JobException.TypeError.ACCESS_DENIED);

            return result;
        }

        public virtual List<GlobalParameter> FetchAllGlobalParameters(long currentUserId)
        {
            uint currentLevel = GetCurrentUserRoleLevel(currentUserId);
            // The same level rule runs inside the query, so denied parameters are simply absent
            // rather than raising an error.
            return _dbContext.GlobalParameters
                .Where(gp => gp.MinLevel >= currentLevel)
                .ToList();
        }

        public virtual void SetGlobalParameterValue(string code, Set data, long currentUserId)
        {
			IEnumerable<string> errors = _modelValidator.Validate(data);
			// The code in the call must equal data.Code. A mismatch throws MODEL_ERROR even when
			// the error list is empty.
			if (errors.Count() > 0 || !data.Code.Equals(code))
			{
				throw new JobException(errors, type: JobException.TypeError.MODEL_ERROR);
			}

			GlobalParameter gp = _dbContext.GlobalParameters.FirstOrDefault(gp => gp.Code.Equals(data.Code));
            if (gp == null)
            {
                throw new JobException($"GlobalParameter {data.Code} not found.", JobException.TypeError.RESSOURCE_NOT_FOUND);
            }

            uint userLevel = GetCurrentUserRoleLevel(currentUserId);
			if (gp.MinLevel < userLevel)
				throw new JobException("Current user not allowed to update this global parameter", JobException.TypeError.ACCESS_DENIED);

			// Only Value changes here, and it is checked against the stored Type, not against any
			// type in the request.
			if (CheckGlobalParameterValue(gp.Type, data.Value))
			{
				gp.Value = data.Value;
				_dbContext.SaveChanges(currentUserId);
				InvokeGlobalParameterModified(this, new GlobalParameterEventArg
				{ Instance = gp, TrackedInstance = true, Code = gp.Code, Op = GlobalParameterEventArg.Operation.SET_VALUE });
			}
			else
			{
				throw new JobException($"Invalid value {data.Value} for type {gp.Type}.", JobException.TypeError.MODEL_ERROR);
			}
		}

        public virtual void UpdateGlobalParameter(string code, Update data, long currentUserId)
        {
			IEnumerable<string> errors = _modelValidator.Validate(data);
			if (errors.Count() > 0 || !data.Code.Equals(code))
			{
				throw new JobException(errors, type: JobException.TypeError.MODEL_ERROR);
			}

			GlobalParameter gp = _dbContext.GlobalParameters.FirstOrDefault(gp => gp.Code.Equals(data.Code));
            if (gp == null)
            {
                throw new JobException($"GlobalParameter {data.Code} not found.", JobException.TypeError.RESSOURCE_NOT_FOUND);
            }

            uint userLevel = GetCurrentUserRoleLevel(currentUserId);
            if (gp.MinLevel < userLevel)
                throw new JobException("Current user not allowed to update this global parameter", JobException.TypeError.ACCESS_DENIED);

            // The caller cannot lower a parameter's MinLevel below their own level, which would
            // put it out of their reach. For example, a level-3 caller may set MinLevel 3 or
            // higher, and MinLevel 2 is rejected. The new value is checked against the new Type,
            // and Code and Group stay unchanged.
            if (data.MinLevel < userLevel)
                throw new JobException("Current user not allowed to set a min level lower than its own", JobException.TypeError.ACCESS_DENIED);

            if (CheckGlobalParameterValue(data.Type, data.Value))
            {
                gp.Value = data.Value;
                gp.MinLevel = data.MinLevel;
                gp.Type = data.Type;
                _dbContext.SaveChanges(currentUserId);
                InvokeGlobalParameterModified(this, new GlobalParameterEventArg
                {
					Instance = gp,
					TrackedInstance = true,
					Code = gp.Code,
					Op = GlobalParameterEventArg.Operation.MUTATION
				});
            }
            else
            {
                throw new JobException($"Invalid value {data.Value} for type {data.Type}.", JobException.TypeError.MODEL_ERROR);
            }
		}

        public virtual void DeleteGlobalParameter(string code, long currentUserId)
        {
            GlobalParameter gp = _dbContext.GlobalParameters.FirstOrDefault(gp => gp.Code.Equals(code));
            if (gp == null)
            {
                throw new JobException($"GlobalParameter {code} not found.", JobException.TypeError.RESSOURCE_NOT_FOUND);
            }

            uint userLevel = GetCurrentUserRoleLevel(currentUserId);
            if (gp.MinLevel < userLevel)
                throw new JobException("Current user not allowed to delete this global parameter", JobException.TypeError.ACCESS_DENIED);

            // Reflection collects the Code of every public static GlobalParameterCode.Def property
            // on each call. Any code in that set cannot be deleted, even by a caller who passes
            // the level check.
            if (typeof(GlobalParameterCode)
            .GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            .Where(p => p.PropertyType == typeof(GlobalParameterCode.Def) && p.CanRead)
            .Select(p => (GlobalParameterCode.Def?)p.GetValue(null))
            .Select(b => b.Code).Contains(code))
            {
                throw new JobException("Cannot delete basic global parameter", JobException.TypeError.ACCESS_DENIED);
            }

            // The row is marked deleted rather than removed. The DELETION event then goes through
            // the Modified handler.
            gp.MarkDeleted(currentUserId);
            _dbContext.SaveChanges(currentUserId);

			InvokeGlobalParameterModified(this, new GlobalParameterEventArg
			{
				Instance = gp,
				TrackedInstance = true,
				Code = gp.Code,
				Op = GlobalParameterEventArg.Operation.DELETION
			});
		}
		protected bool CheckGlobalParameterValue(GlobalParameter.ValueType? type, string value)
        {
            // A null value returns false before the type is examined, so a null value with a null
            // type returns false instead of throwing.
            if (value == null) return false;
            if (!type.HasValue) throw new JobException("Type cannot be null", JobException.TypeError.MODEL_ERROR);

            if(type.HasValue)
            {
                switch (type)
                {
                    case GlobalParameter.ValueType.BOOL:
                        if (bool.TryParse(value, out var _)) return true;
                        break;
                    case GlobalParameter.ValueType.NUMBER:
                        // A value passes if any of the four numeric parsers accepts it; these use
                        // the current culture. For example, "12" and "3.5" pass, while "abc"
                        // fails.
                        if (int.TryParse(value, out var _) ||
                        double.TryParse(value, out var _) ||
                        decimal.TryParse(value, out var _) ||
                        float.TryParse(value, out var _)) return true;
                        break;
                    case GlobalParameter.ValueType.STRING:
                    case GlobalParameter.ValueType.URL:
                        // STRING and URL both only require non-whitespace text, so a URL's format
                        // is not checked.
                        if (!string.IsNullOrWhiteSpace(value)) return true;
                        break;
                    default:
                        throw new JobException("Unknown or Invalid type", JobException.TypeError.MODEL_ERROR);
                }
            }
            return false;
        }

        protected uint GetCurrentUserRoleLevel(long currentUserId)
        {
            // Min over nullable levels returns null when the user has no roles, which maps to
            // uint.MaxValue. Roles with levels 4 and 1 give 1.
            return _dbContext.Roles
                .Where(r => r.Users.Any(u => u.Id == currentUserId))
                .Select(r => (uint?)r.Level)
                .Min() ?? uint.MaxValue;
        }

		public class GlobalParameterEventArg : EventArgs
		{
			public GlobalParameter Instance { get; set; }
			public bool TrackedInstance { get; set; }
			public string Code { get; set; }
			public Operation Op { get; set; }
			public object Data { get; set; }

			/// <summary>
			/// CREATION goes with the Created event. MUTATION comes from UpdateGlobalParameter,
			/// SET_VALUE from SetGlobalParameterValue, and DELETION from DeleteGlobalParameter, all
			/// through the Modified event.
			/// </summary>
			public enum Operation
			{
				CREATION = 0,
				MUTATION = 1,
				SET_VALUE = 2,
				DELETION = 3
			}
		}
	}
}
