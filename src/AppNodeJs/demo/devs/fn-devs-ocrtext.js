// Demo post-processing of an OCR result: joins the recognised lines into one text.
// Called with the OCR JSON, the request parameters as JSON (with the app-auth transmission settings added) and the module type.
module.exports = function (json, params, moduleType) {
    const result = JSON.parse(json);
    const args = JSON.parse(params);
    return {
        success: result.success === true,
        module: moduleType,
        mkey: args._nodemkey,
        provider: args._provider,
        secured: Boolean(args.transmissionSecurityKey),
        count: result.count || 0,
        text: (result.data || []).map(function (item) { return item.words; }).join(' ')
    };
};
