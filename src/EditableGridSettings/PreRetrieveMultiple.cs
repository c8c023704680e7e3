using System;
using System.Collections.Generic;
using System.Linq;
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
            IOrganizationService orgservice = factory.CreateOrganizationService(context.UserId);

                        
            if (context.PrimaryEntityName == "lantebex_licensing" && context.MessageName.ToLower() == "retrievemultiple")
            {
                if (context.InputParameters.Contains("Query"))
                {
                    QueryExpression queryExpression = context.InputParameters["Query"] as QueryExpression;
                    if (queryExpression == null)
                    {
                        FetchExpression fetchExpression = context.InputParameters["Query"] as FetchExpression;
                        if (fetchExpression == null)
                            return;

                        //Converte Fetchxml to queryexpression
                        FetchXmlToQueryExpressionRequest fetchXmlToQueryExpressionRequest = new FetchXmlToQueryExpressionRequest
                        {
                            FetchXml = fetchExpression.Query,
                        };
                        FetchXmlToQueryExpressionResponse fetchXmlToQueryExpressionResponse = (FetchXmlToQueryExpressionResponse)orgservice.Execute(fetchXmlToQueryExpressionRequest);
                        queryExpression = fetchXmlToQueryExpressionResponse.Query;
                        //End
                        ConditionExpression con1 = null;
                        string lnamevalue = string.Empty;
                        //Removing the condition fromq the qureyexpression and taking the condition value.
                        foreach (ConditionExpression condition in queryExpression.Criteria.Conditions)
                        {
                            ConditionExpression conditionExpression = condition;


                            if (conditionExpression.AttributeName == "lantebex_name" && conditionExpression.Values.Count > 0)
                            {
                                con1 = conditionExpression;
                                DataCollection<object> values = conditionExpression.Values;
                                object[] valuesArray = values.ToArray();
                                lnamevalue = "%" + valuesArray[0].ToString() + "%";
                            }
                        }
                        //End
                        queryExpression.Criteria.Conditions.Remove(con1);

                        //Creating the conditon expression again baed on the fetchxml.
                        DataCollection<ConditionExpression> Conditions = queryExpression.Criteria.Conditions;
                        ConditionExpression Condition1 = new ConditionExpression();
                        Condition1.AttributeName = "lantebex_name";
                        Condition1.Operator = ConditionOperator.Like;
                        Condition1.Values.Add(lnamevalue);
                        Conditions.Add(Condition1);
                        //End
                        if (con1 != null)
                            context.InputParameters["Query"] = queryExpression;
                    }
                    else 
                    {
                        ConditionExpression con1 = null;
                        string strnamevalue = string.Empty;
                        //Removing the condition fromq the qureyexpression and taking the condition value.
                        foreach (ConditionExpression condition in queryExpression.Criteria.Conditions)
                        {
                            ConditionExpression conditionExpression = condition;

                            if (conditionExpression.AttributeName == "lantebex_name" && conditionExpression.Values.Count > 0)
                            {
                                con1 = conditionExpression;
                                DataCollection<object> values = conditionExpression.Values;
                                object[] valuesArray = values.ToArray();
                                strnamevalue = "%" + valuesArray[0].ToString() + "%";
                            }
                        }
                        if (con1 != null)
                        {
                            //End
                            queryExpression.Criteria.Conditions.Remove(con1);

                            //Creating the conditon expression again baed on the fetchxml.
                            DataCollection<ConditionExpression> Conditions = queryExpression.Criteria.Conditions;
                            ConditionExpression Condition1 = new ConditionExpression();
                            Condition1.AttributeName = "lantebex_name";
                            Condition1.Operator = ConditionOperator.Like;
                            Condition1.Values.Add(strnamevalue);
                            Conditions.Add(Condition1);
                            //End
                        }

                    }

                }

                }
           
               
           }
          
           
        }
    }
