import { defineStore } from 'pinia';
import { getCart, addToCart, removeFromCart, placeOrder } from '../api';

export const useCartStore = defineStore('cart', {
  state: () => ({ items: [] as { id: number; quantity: number; product: { name: string; priceCents: number } }[] }),
  getters: {
    count: (state) => state.items.reduce((sum, item) => sum + item.quantity, 0),
    totalCents: (state) => state.items.reduce((sum, item) => sum + item.quantity * item.product.priceCents, 0),
  },
  actions: {
    async load() {
      this.items = (await getCart()).items;
    },
    async add(productId: number) {
      await addToCart(productId);
      await this.load();
    },
    async remove(itemId: number) {
      await removeFromCart(itemId);
      await this.load();
    },
    async checkout() {
      const order = await placeOrder();
      this.items = [];
      return order;
    },
  },
});
