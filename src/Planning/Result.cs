/*
 * Pairs the generated plans with a feedback text.
 */
using System.Collections.Generic;
using Yolo.Entities;

namespace Planning
{
    public class Result
    {
        public Result(List<Plan> plans, string feedback)
        {
            Plans = plans;
            Feedback = feedback;
        }

        public List<Plan> Plans { get; set; }
        public string Feedback { get; set; }
    }
}
