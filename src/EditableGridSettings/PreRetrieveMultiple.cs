/*
 * Plugin that rewrites RetrieveMultiple queries on the licensing entity checked below so that a
 * filter on the name attribute matches as a substring. It reads the Query input parameter. A
 * FetchExpression is first converted to a QueryExpression through the organization service, while
 * a QueryExpression is edited in place. In both cases the last top-level name condition that has a
 * value is removed and replaced by a Like condition whose value is that condition's first value
 * wrapped in percent signs. Only Criteria.Conditions is searched, so conditions inside nested
 * filters or linked entities are left as they are.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Crm.Sdk.Messages;

namespace EditableGridSettings
{
    public class PreRetrieveMultiple : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The service acts as the calling user and is used only for the FetchXML conversion
            // below.
            IOrganizationService orgservice = factory.CreateOrganizationService(context.UserId);

                        
            // MessageName is lowercased so any casing of RetrieveMultiple matches; other entities
            // and messages pass through untouched.
            if (context.PrimaryEntityName == "lantebex_licensing" && context.MessageName.ToLower() == "retrievemultiple")
            {
                if (context.InputParameters.Contains("Query"))
                {
                    // The as-cast yields null for a FetchExpression, which sends control into the
                    // conversion branch.
                    QueryExpression queryExpression = context.InputParameters["Query"] as QueryExpression;
                    if (queryExpression == null)
                    {
                        FetchExpression fetchExpression = context.InputParameters["Query"] as FetchExpression;
                        // A query of any other type is left unchanged.
                        if (fetchExpression == null)
                            return;

                        //Converte Fetchxml to queryexpression
                        FetchXmlToQueryExpressionRequest fetchXmlToQueryExpressionRequest = new FetchXmlToQueryExpressionRequest
                        {
                            FetchXml = fetchExpression.Query,
                        };
                        FetchXmlToQueryExpressionResponse fetchXmlToQueryExpressionResponse = (FetchXmlToQueryExpressionResponse)orgservice.Execute(fetchXmlToQueryExpressionRequest);
                        // The converted query is a separate object from the FetchExpression still
                        // stored in InputParameters, so edits to it only take effect once it is
                        // written back below.
                        queryExpression = fetchXmlToQueryExpressionResponse.Query;
                        //End
                        ConditionExpression nameCondition = null;
                        string likeValue = string.Empty;
                        //Removing the condition fromq the qureyexpression and taking the condition value.
                        foreach (ConditionExpression conditionExpression in queryExpression.Criteria.Conditions)
                        {

                            // Only the last matching condition is kept; for example, the value abc
                            // gives likeValue %abc%.
                            if (conditionExpression.AttributeName == "lantebex_name" && conditionExpression.Values.Count > 0)
                            {
                                // The match is only recorded here and removed after the loop,
                                // because changing Conditions while enumerating it would throw.
                                nameCondition = conditionExpression;
                                likeValue = "%" + conditionExpression.Values[0].ToString() + "%";
                            }
                        }
                        //End
                        queryExpression.Criteria.Conditions.Remove(nameCondition);

                        //Creating the conditon expression again baed on the fetchxml.
                        ConditionExpression likeCondition = new ConditionExpression();
                        likeCondition.AttributeName = "lantebex_name";
                        likeCondition.Operator = ConditionOperator.Like;
                        // The wrapped value makes Like match names that contain the original text
                        // anywhere, not only exact matches.
                        likeCondition.Values.Add(likeValue);
                        queryExpression.Criteria.Conditions.Add(likeCondition);
                        //End
                        if (nameCondition != null)
                            context.InputParameters["Query"] = queryExpression;
                    }
                    else 
                    {
                        // Here the QueryExpression is the input parameter object itself, so edits
                        // take effect without reassigning it.
                        ConditionExpression nameCondition = null;
                        string likeValue = string.Empty;
                        //Removing the condition fromq the qureyexpression and taking the condition value.
                        foreach (ConditionExpression conditionExpression in queryExpression.Criteria.Conditions)
                        {
                            if (conditionExpression.AttributeName == "lantebex_name" && conditionExpression.Values.Count > 0)
                            {
                                // As in the FetchExpression branch, removal waits until
                                // enumeration has finished.
                                nameCondition = conditionExpression;
                                likeValue = "%" + conditionExpression.Values[0].ToString() + "%";
                            }
                        }
                        // The swap happens only when a name condition was found, so queries
                        // without a name filter are unchanged.
                        if (nameCondition != null)
                        {
                            //End
                            queryExpression.Criteria.Conditions.Remove(nameCondition);

                            //Creating the conditon expression again baed on the fetchxml.
                            ConditionExpression likeCondition = new ConditionExpression();
                            likeCondition.AttributeName = "lantebex_name";
                            likeCondition.Operator = ConditionOperator.Like;
                            likeCondition.Values.Add(likeValue);
                            // The Like condition is appended at the end of the top-level
                            // conditions and combines with the remaining conditions under the
                            // criteria's existing filter operator.
                            queryExpression.Criteria.Conditions.Add(likeCondition);
                            //End
                        }

                    }

                }

                }
           
               
           }
          
           
        }
    }
