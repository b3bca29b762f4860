/*
 * Models an operation outcome as a success flag plus error messages, with an optional typed value
 * in the generic subclass.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TrafficEventManagerClient.Dto
{
    public class ResultDto
    {
        public bool Success { get; set; }
        public IEnumerable<string> Errors { get; set; }

        protected ResultDto(bool success, IEnumerable<string> errors)
        {
            // A null list counts as empty, and the empty sequence is stored, so Errors is never
            // null after this constructor runs.
            errors ??= Enumerable.Empty<string>();

            // Enforces that success holds exactly when there are no errors. For example, (false,
            // null) and (true, ["x"]) both throw ArgumentException, while (true, null) and (false,
            // ["x"]) are accepted.
            if ((!success && !errors.Any()) || (success && errors.Any()))
                throw new ArgumentException();

            Success = success;
            Errors = errors;
        }

        /// <summary>
        /// This constructor skips the check above and leaves Success false with Errors null.
        /// </summary>
        public ResultDto()
        {
        }
    }

    public class ResultDto<T> : ResultDto
    {
        public T Value { get; set; }

        /// <summary>
        /// Because errors defaults to null, a successful result needs only a value, while a failing
        /// one must pass at least one error or the base constructor throws.
        /// </summary>
        protected internal ResultDto(T value, bool success, IEnumerable<string> errors = null)
            : base(success, errors)
        {
            this.Value = value;
        }

        public ResultDto()
        {
        }
    }
}
