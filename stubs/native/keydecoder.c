/*
 * Stand-in for the product's native licence-key decoder. It holds no key data and accepts no
 * key: every key it is given is reported as not valid, with no product, feature or count.
 * Functions return 0 when the call itself worked.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
	int hasKey;
} Decoder;

typedef struct {
	uint32_t code;
} Product;

void *new(uint32_t size)
{
	return calloc(1, size < sizeof(Decoder) ? sizeof(Decoder) : size);
}

void delete(void *block)
{
	free(block);
}

Decoder *DecoderExConstruct(Decoder *decoder)
{
	memset(decoder, 0, sizeof *decoder);
	return decoder;
}

Product *ProductConstruct(Product *product)
{
	memset(product, 0, sizeof *product);
	return product;
}

int DecoderSetKey(Decoder *decoder, int *result, const uint16_t *key)
{
	decoder->hasKey = key != NULL && key[0] != 0;
	*result = 0;
	return 0;
}

int DecoderIsValid(Decoder *decoder, int *valid)
{
	*valid = 0;
	return 0;
}

int DecoderGetProduct(Decoder *decoder, Product *product)
{
	product->code = 0;
	return 0;
}

int ProductSetCode(Product *product, uint32_t code)
{
	product->code = code;
	return 0;
}

int DecoderCheckFeature(Decoder *decoder, int *enabled, uint32_t feature)
{
	*enabled = 0;
	return 0;
}

int DecoderGetCount(Decoder *decoder, int *valid, uint32_t *count)
{
	*valid = 0;
	*count = 0;
	return 0;
}

int DecoderExGetValue(Decoder *decoder, uint32_t id, uint32_t *value)
{
	*value = 0;
	return 0;
}

int DecoderExCheckValue(Decoder *decoder, uint32_t id, int *matches, uint32_t value)
{
	*matches = 0;
	return 0;
}
